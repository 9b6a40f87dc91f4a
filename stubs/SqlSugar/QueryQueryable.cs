// Part of the stand-in for SqlSugar: ISugarQueryable over a QueryBuilder; every call changes the one query and returns it.
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

internal sealed class SugarQueryable<T> : ISugarQueryable<T>
{
    internal SugarQueryable(QueryBuilder builder) { Builder = builder; }
    internal QueryBuilder Builder { get; }

    public ISugarQueryable<T> AS(string tableName, string shortName)
    {
        Builder.TableName = tableName;
        Builder.Alias = shortName;
        return this;
    }

    public ISugarQueryable<T> AddJoinInfo(Type joinEntityType, Dictionary<string, Type> keyIsShortName_ValueIsType_Dictionary, FormattableString onExpString, JoinType type = JoinType.Left)
    {
        Builder.AddJoin(joinEntityType, keyIsShortName_ValueIsType_Dictionary, onExpString, type);
        return this;
    }

    public ISugarQueryable<T> ClearFilter<FilterType1>()
    {
        Builder.ClearedFilters.Add(typeof(FilterType1));
        return this;
    }

    public ISugarQueryable<T> Distinct()
    {
        Builder.IsDistinct = true;
        return this;
    }

    public ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression)
    {
        Builder.GroupBys.Add(Builder.Columns(expression));
        return this;
    }

    public ISugarQueryable<T> GroupBy(string groupFileds)
    {
        Builder.GroupBys.Add(groupFileds);
        return this;
    }

    public ISugarQueryable<T> Having(Expression<Func<T, bool>> expression)
    {
        Builder.Havings.Add(Builder.Translator().Translate(expression, Builder.Alias));
        return this;
    }

    public ISugarQueryable<T> MergeTable() => new SugarQueryable<T>(Builder.Merge());

    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
    {
        Builder.OrderBys.Add(Builder.Columns(expression) + (type == OrderByType.Desc ? " DESC" : " ASC"));
        return this;
    }

    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression) => OrderBy(expression, OrderByType.Desc);

    public ISugarQueryable<T> OrderByPropertyName(string orderPropertyName, OrderByType? orderByType = null)
    {
        Builder.OrderByProperty(orderPropertyName, orderByType ?? OrderByType.Asc);
        return this;
    }

    public ISugarQueryable<T> Select(Expression expression)
    {
        Builder.Select(expression as LambdaExpression ?? throw new ArgumentException("Select needs a lambda expression"));
        return this;
    }

    public ISugarQueryable<TResult> Select<TResult>(Expression expression)
    {
        Select(expression);
        return new SugarQueryable<TResult>(Builder);
    }

    public ISugarQueryable<T> Select(List<SelectModel> models)
    {
        Builder.Select(models);
        return this;
    }

    public ISugarQueryable<T> Skip(int index)
    {
        Builder.SkipNum = index;
        return this;
    }

    public ISugarQueryable<T> Take(int num)
    {
        Builder.TakeNum = num;
        return this;
    }

    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        Builder.Where(expression);
        return this;
    }

    public ISugarQueryable<T> Where(List<IConditionalModel> conditionalModels)
    {
        Builder.Where(conditionalModels);
        return this;
    }

    public ISugarQueryable<T> Where(string whereString, object parameters = null)
    {
        Builder.Wheres.Add(whereString);
        if (parameters != null)
        {
            Builder.Pars.AddRange(parameters as IEnumerable<SugarParameter> ?? parameters.GetType().GetProperties()
                .Select(p => new SugarParameter("@" + p.Name, p.GetValue(parameters))));
        }
        return this;
    }

    public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;

    public Task<List<T>> ToListAsync() => Builder.ToListAsync<T>();

    public async Task<List<T>> ToPageListAsync(int pageNumber, int pageSize, RefAsync<int> totalNumber)
    {
        totalNumber.Value = await Builder.CountAsync();
        return await Builder.ToListAsync<T>((pageNumber - 1) * pageSize, pageSize);
    }

    /// <summary>Rows nested under their parents; the roots have rootValue as parent id (null: a null, 0 or default parent id).</summary>
    public async Task<List<T>> ToTreeAsync(string childPropertyName, string parentIdPropertyName, object rootValue, string primaryKeyPropertyName)
    {
        var rows = await ToListAsync();
        var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        var children = typeof(T).GetProperty(childPropertyName, flags) ?? throw new ArgumentException($"{typeof(T).Name} has no property {childPropertyName}");
        var parentId = typeof(T).GetProperty(parentIdPropertyName, flags) ?? throw new ArgumentException($"{typeof(T).Name} has no property {parentIdPropertyName}");
        var primaryKey = typeof(T).GetProperty(primaryKeyPropertyName, flags) ?? throw new ArgumentException($"{typeof(T).Name} has no property {primaryKeyPropertyName}");
        bool IsRoot(object parent)
        {
            if (rootValue != null) return Equals(parent?.ToString(), rootValue.ToString());
            if (parent == null) return true;
            var type = parent.GetType();
            return type.IsValueType ? parent.Equals(Activator.CreateInstance(type)) : parent.ToString() == "";
        }
        var byParent = rows.Where(row => !IsRoot(parentId.GetValue(row)))
            .ToLookup(row => parentId.GetValue(row)?.ToString());
        void Fill(T row)
        {
            var list = (System.Collections.IList)Activator.CreateInstance(children.PropertyType.IsInterface ? typeof(List<T>) : children.PropertyType);
            foreach (var child in byParent[primaryKey.GetValue(row)?.ToString()])
            {
                Fill(child);
                list.Add(child);
            }
            children.SetValue(row, list);
        }
        var roots = rows.Where(row => IsRoot(parentId.GetValue(row))).ToList();
        roots.ForEach(Fill);
        return roots;
    }


    public string ToSqlString() => Builder.ToSqlString();

    // Found by reflection (AutoNavigationQueryable): each argument is a navigation of the previous one's element type.
    public ISugarQueryable<T> IncludesByNameString(string name1) => Include(name1);
    public ISugarQueryable<T> IncludesByNameString(string name1, string name2) => Include(name1, name2);
    public ISugarQueryable<T> IncludesByNameString(string name1, string name2, string name3) => Include(name1, name2, name3);
    public ISugarQueryable<T> IncludesByNameString(string name1, string name2, string name3, string name4) => Include(name1, name2, name3, name4);
    public ISugarQueryable<T> IncludesByNameString(string name1, string name2, string name3, string name4, string name5) => Include(name1, name2, name3, name4, name5);

    private ISugarQueryable<T> Include(params string[] path)
    {
        Builder.Includes.Add(path);
        return this;
    }
}
