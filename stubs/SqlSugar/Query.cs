// Stand-in for SqlSugar (not served by any registry here): the query builder, conditional
// models, query filters and the dynamic-LINQ helpers.
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace SqlSugar;

/// <summary>
/// There is no parameterless constructor, unlike SqlSugar's RefAsync, so a total must start from a
/// value. For example, RefAsync&lt;int&gt; total = 0 goes through the implicit conversion from T
/// and becomes new RefAsync&lt;int&gt;(0).
/// </summary>
public class RefAsync<T>
{
    public RefAsync(T value) { Value = value; }
    public T Value { get; set; }
    public static implicit operator RefAsync<T>(T value) => new(value);
    public static implicit operator T(RefAsync<T> value) => value.Value;
}

public class SelectModel
{
    public object FieldName { get; set; }
    public string AsName { get; set; }
}

public class OrderByModel
{
    public object FieldName { get; set; }
    public OrderByType OrderByType { get; set; }
}

/// <summary>
/// Value 11, which SqlSugar names IsNullOrEmpty, is skipped here, and the list stops at EqualNull,
/// while SqlSugar's enum goes on with further kinds.
/// </summary>
public enum ConditionalType
{
    Equal = 0,
    Like = 1,
    GreaterThan = 2,
    GreaterThanOrEqual = 3,
    LessThan = 4,
    LessThanOrEqual = 5,
    In = 6,
    NotIn = 7,
    LikeLeft = 8,
    LikeRight = 9,
    NoEqual = 10,
    IsNot = 12,
    NoLike = 13,
    EqualNull = 14,
}

public enum WhereType { And = 0, Or = 1 }

public interface IConditionalModel { }

public class ConditionalModel : IConditionalModel
{
    public string FieldName { get; set; }
    public string FieldValue { get; set; }
    public ConditionalType ConditionalType { get; set; }
    public string CSharpTypeName { get; set; }
}

/// <summary>A nested group of conditions joined to the previous one by Key.</summary>
public class ConditionalTree : IConditionalModel
{
    public List<KeyValuePair<WhereType, IConditionalModel>> ConditionalList { get; set; } = new();
}

public interface IContextMethods
{
    /// <summary>
    /// SqlSugar's IContextMethods declares many helpers, but this one declares only
    /// JsonToConditionalModels.
    /// </summary>
    List<IConditionalModel> JsonToConditionalModels(string json);
}

/// <summary>Creates the query builders for the client.</summary>
internal static class QueryableFactory
{
    public static ISugarQueryable<T> Create<T>(SqlSugarClient db, string shortName) =>
        new SugarQueryable<T>(new QueryBuilder(db, typeof(T) == typeof(object) ? null : typeof(T), shortName));
    public static ISugarQueryable<T> FromSql<T>(SqlSugarClient db, string sql) =>
        new SugarQueryable<T>(new QueryBuilder(db, typeof(T) == typeof(object) ? null : typeof(T), "t") { TableName = null, FromSql = sql });
    public static QueryMethodInfo ByObject(SqlSugarClient db, Type entityType, string shortName) => new(new QueryBuilder(db, entityType, shortName));
}

public class QueryFilterProvider
{
    /// <summary>Applied to every query of an entity that implements (or is) T, until ClearFilter&lt;T&gt;.</summary>
    public QueryFilterProvider AddTableFilter<T>(Expression<Func<T, bool>> expression)
    {
        Filters.Add((typeof(T), expression));
        return this;
    }

    internal List<(Type Type, LambdaExpression Expression)> Filters { get; } = new();
}

/// <summary>Database functions for query text; the library names only the type.</summary>
public static class SqlFunc
{
}

/// <summary>
/// Empty here, unlike SqlSugar's ExpressionContext, which carries the state of the expression being
/// translated for external methods to read.
/// </summary>
public class ExpressionContext { }

public class MethodCallExpressionArgs
{
    public object MemberName { get; set; }
    public object MemberValue { get; set; }
}

public class MethodCallExpressionModel
{
    public List<MethodCallExpressionArgs> Args { get; set; } = new();
}

public class SqlFuncExternal
{
    public string UniqueMethodName { get; set; }
    public Func<MethodCallExpressionModel, DbType, ExpressionContext, string> MethodValue { get; set; }
}

public static class DynamicCoreHelper
{
    /// <summary>Parses dynamic-LINQ text such as "new (u.Id, d.Name as DeptName)" over the named
    /// parameters into a lambda whose parameters are those names.</summary>
    public static LambdaExpression GetMember(Dictionary<string, Type> parameterDictionary, Type propertyType, FormattableString memberSql) =>
        Parse(parameterDictionary, memberSql.Format.TrimStart().StartsWith("new", StringComparison.Ordinal) ? null : propertyType, memberSql);
    public static LambdaExpression GetWhere(Dictionary<string, Type> parameterDictionary, FormattableString whereSql) =>
        Parse(parameterDictionary, typeof(bool), whereSql);

    /// <summary>String arguments are spliced into the text (names); others become the values @0, @1, ….</summary>
    private static LambdaExpression Parse(Dictionary<string, Type> parameterDictionary, Type resultType, FormattableString text)
    {
        var values = new List<object>();
        var args = text.GetArguments().Select(arg =>
        {
            if (arg is string name) return name;
            values.Add(arg);
            return "@" + (values.Count - 1);
        }).ToArray();
        var parameters = parameterDictionary.Select(p => Expression.Parameter(p.Value, p.Key)).ToArray();
        var config = StaticConfig.DynamicExpressionParsingConfig as ParsingConfig ?? ParsingConfig.Default;
        return DynamicExpressionParser.ParseLambda(config, parameters, resultType, string.Format(text.Format, args), values.ToArray());
    }
}

public interface ISugarQueryable<T>
{
    ISugarQueryable<T> AS(string tableName, string shortName);
    ISugarQueryable<T> AddJoinInfo(Type joinEntityType, Dictionary<string, Type> keyIsShortName_ValueIsType_Dictionary, FormattableString onExpString, JoinType type = JoinType.Left);
    ISugarQueryable<T> ClearFilter<FilterType1>();
    ISugarQueryable<T> Distinct();
    ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression);
    ISugarQueryable<T> GroupBy(string groupFileds);
    ISugarQueryable<T> Having(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> MergeTable();
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression);
    ISugarQueryable<T> OrderByPropertyName(string orderPropertyName, OrderByType? orderByType = null);
    ISugarQueryable<T> Select(Expression expression);
    ISugarQueryable<TResult> Select<TResult>(Expression expression);
    ISugarQueryable<T> Select(List<SelectModel> models);
    ISugarQueryable<T> Skip(int index);
    ISugarQueryable<T> Take(int num);
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> Where(List<IConditionalModel> conditionalModels);
    ISugarQueryable<T> Where(string whereString, object parameters = null);
    ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);
    Task<List<T>> ToListAsync();
    Task<List<T>> ToPageListAsync(int pageNumber, int pageSize, RefAsync<int> totalNumber);
    Task<List<T>> ToTreeAsync(string childPropertyName, string parentIdPropertyName, object rootValue, string primaryKeyPropertyName);
    string ToSqlString();
}

/// <summary>A query over a type known only at run time (QueryableByObject).</summary>
public class QueryMethodInfo
{
    internal QueryMethodInfo(QueryBuilder builder) { Builder = builder; }
    internal QueryBuilder Builder { get; }
    private Type resultType;

    public QueryMethodInfo Select(string expShortName, FormattableString expSelect, Type resultType) =>
        Select(new Dictionary<string, Type> { { expShortName, Builder.EntityType } }, expSelect, resultType);
    public QueryMethodInfo Select(Dictionary<string, Type> keyIsShortName_ValueIsType_Dictionary, FormattableString expSelect, Type resultType)
    {
        Builder.Select(DynamicCoreHelper.GetMember(keyIsShortName_ValueIsType_Dictionary, resultType, expSelect));
        this.resultType = resultType;
        return this;
    }
    public QueryMethodInfo Where(string expShortName, FormattableString expressionString) =>
        Where(new Dictionary<string, Type> { { expShortName, Builder.EntityType } }, expressionString);
    public QueryMethodInfo Where(Dictionary<string, Type> keyIsShortName_ValueIsType_Dictionary, FormattableString expressionString)
    {
        Builder.Where(keyIsShortName_ValueIsType_Dictionary, expressionString);
        return this;
    }
    /// <summary>The rows as a List of the result type (Dictionary&lt;string, object&gt; rows for that type).</summary>
    public async Task<object> ToListAsync()
    {
        var type = resultType ?? Builder.EntityType;
        if (type == typeof(Dictionary<string, object>)) return await Builder.ToListAsync<Dictionary<string, object>>();
        var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
        foreach (var row in await Builder.ToListAsync(type)) list.Add(row);
        return list;
    }
    public string ToSqlString() => Builder.ToSqlString();
}
