// Part of the stand-in for SqlSugar: the SQL of the LINQ expressions that queries, updates and deletes are given.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

/// <summary>SQL of a boolean lambda; values become parameters @p{n}; aliases parallel the lambda's parameters (null/"" = bare columns).</summary>
internal sealed class SqlTranslator
{
    public SqlTranslator(SqlSugarClient db, List<SugarParameter> pars) { Db = db; Parameters = pars; }
    internal SqlSugarClient Db { get; }
    internal List<SugarParameter> Parameters { get; }
    /// <summary>Members name the projected columns of a merged query (property names), not table columns.</summary>
    internal bool ProjectedNames { get; set; }
    /// <summary>Entity types whose columns the lambda's parameters stand for, when not the parameters' own types (table filters of an interface).</summary>
    internal Type[] ParameterTypes { get; set; }

    private readonly Dictionary<ParameterExpression, (string Alias, Type Type)> bound = new();

    public string Translate(LambdaExpression lambda, params string[] aliases)
    {
        Bind(lambda, aliases);
        return Predicate(lambda.Body);
    }

    /// <summary>
    /// Name and SQL of each member of a projection: new { a.X, Y = b.Z }, a dynamic-LINQ new (...), or one member.
    /// [Navigate] properties are no columns: includes fill them, so they are left out.
    /// </summary>
    internal List<KeyValuePair<string, string>> TranslateMembers(LambdaExpression lambda, params string[] aliases)
    {
        Bind(lambda, aliases);
        var body = StripConvert(lambda.Body);
        var members = body switch
        {
            NewExpression created when created.Members != null =>
                created.Members.Select((member, i) => (member.Name, Expression: created.Arguments[i])).ToList(),
            MemberInitExpression init =>
                init.Bindings.OfType<MemberAssignment>().Select(b => (b.Member.Name, b.Expression)).ToList(),
            MemberExpression member => new() { (member.Member.Name, (Expression)member) },
            _ => new() { ((string)null, body) },
        };
        return members.Where(m => StripConvert(m.Expression) is not MemberExpression { Expression: ParameterExpression } member || member.Member.GetCustomAttribute<Navigate>() == null)
            .Select(m => new KeyValuePair<string, string>(m.Name, Value(m.Expression))).ToList();
    }

    /// <summary>
    /// Names are always quoted with backticks, whatever the connection's DbType, while SqlSugar
    /// quotes by database, with brackets on SQL Server for example.
    /// </summary>
    internal static string Quote(string name) => "`" + name.Trim().Trim('`').Replace("`", "``") + "`";

    /// <summary>A column path such as u.user_name with each part quoted.</summary>
    internal static string QuoteParts(string path) => string.Join(".", path.Split('.').Select(Quote));

    private void Bind(LambdaExpression lambda, string[] aliases)
    {
        for (var i = 0; i < lambda.Parameters.Count; i++)
        {
            var type = ParameterTypes != null && i < ParameterTypes.Length ? ParameterTypes[i] : lambda.Parameters[i].Type;
            bound[lambda.Parameters[i]] = (aliases != null && i < aliases.Length ? aliases[i] : null, type);
        }
    }

    internal string AddParameter(object value)
    {
        if (value is Enum) value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
        var name = "@p" + Parameters.Count;
        Parameters.Add(new SugarParameter(name, value));
        return name;
    }

    private string Predicate(Expression e)
    {
        var sql = Sql(e, out var isPredicate);
        return isPredicate ? sql : $"{sql} = 1";
    }

    private string Value(Expression e) => Sql(e, out _);

    private string Sql(Expression e, out bool isPredicate)
    {
        isPredicate = false;
        if (IsEvaluable(e))
        {
            var value = Evaluate(e);
            return value == null ? "NULL" : AddParameter(value);
        }
        switch (e)
        {
            case UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.Quote } unary:
                return Sql(unary.Operand, out isPredicate);
            case UnaryExpression { NodeType: ExpressionType.Not } not:
                isPredicate = true;
                return $"NOT ({Predicate(not.Operand)})";
            case UnaryExpression { NodeType: ExpressionType.Negate } negate:
                return $"-({Value(negate.Operand)})";
            case MemberExpression member:
                return Member(member, out isPredicate);
            case BinaryExpression binary:
                return Binary(binary, out isPredicate);
            case MethodCallExpression call:
                return Method(call, out isPredicate);
        }
        throw new NotSupportedException($"The expression {e} has no SQL translation");
    }

    private string Member(MemberExpression member, out bool isPredicate)
    {
        isPredicate = false;
        if (member.Expression is ParameterExpression parameter && bound.TryGetValue(parameter, out var target))
        {
            var column = ProjectedNames ? member.Member.Name : Db.EntityMaintenance.GetDbColumnName(member.Member.Name, target.Type);
            return string.IsNullOrEmpty(target.Alias) ? Quote(column) : Quote(target.Alias) + "." + Quote(column);
        }
        if (member.Expression != null && Nullable.GetUnderlyingType(member.Expression.Type) != null)
        {
            if (member.Member.Name == "Value") return Value(member.Expression);
            if (member.Member.Name == "HasValue")
            {
                isPredicate = true;
                return $"{Value(member.Expression)} IS NOT NULL";
            }
        }
        throw new NotSupportedException($"The member {member} has no SQL translation");
    }

    private string Binary(BinaryExpression binary, out bool isPredicate)
    {
        isPredicate = true;
        switch (binary.NodeType)
        {
            case ExpressionType.AndAlso:
                return $"({Predicate(binary.Left)} AND {Predicate(binary.Right)})";
            case ExpressionType.OrElse:
                return $"({Predicate(binary.Left)} OR {Predicate(binary.Right)})";
            case ExpressionType.Equal:
            case ExpressionType.NotEqual:
                var nullSide = IsNull(binary.Right) ? binary.Left : IsNull(binary.Left) ? binary.Right : null;
                if (nullSide != null)
                    return $"{Value(nullSide)} {(binary.NodeType == ExpressionType.Equal ? "IS NULL" : "IS NOT NULL")}";
                return $"{Value(binary.Left)} {(binary.NodeType == ExpressionType.Equal ? "=" : "<>")} {Value(binary.Right)}";
        }
        var op = binary.NodeType switch
        {
            ExpressionType.GreaterThan => ">",
            ExpressionType.GreaterThanOrEqual => ">=",
            ExpressionType.LessThan => "<",
            ExpressionType.LessThanOrEqual => "<=",
            _ => null,
        };
        if (op != null) return $"{Value(binary.Left)} {op} {Value(binary.Right)}";
        isPredicate = false;
        // IFNULL and CONCAT are MySQL functions and are written whatever the DbType, while
        // SqlSugar picks these functions by database, with ISNULL and + on SQL Server for example.
        if (binary.NodeType == ExpressionType.Coalesce) return $"IFNULL({Value(binary.Left)}, {Value(binary.Right)})";
        if (binary.NodeType == ExpressionType.Add && binary.Type == typeof(string)) return $"CONCAT({Value(binary.Left)}, {Value(binary.Right)})";
        op = binary.NodeType switch
        {
            ExpressionType.Add or ExpressionType.AddChecked => "+",
            ExpressionType.Subtract or ExpressionType.SubtractChecked => "-",
            ExpressionType.Multiply or ExpressionType.MultiplyChecked => "*",
            ExpressionType.Divide => "/",
            ExpressionType.Modulo => "%",
            _ => throw new NotSupportedException($"The operator {binary.NodeType} has no SQL translation"),
        };
        return $"({Value(binary.Left)} {op} {Value(binary.Right)})";
    }

    private string Method(MethodCallExpression call, out bool isPredicate)
    {
        isPredicate = call.Type == typeof(bool);
        var external = FindExternal(call);
        if (external != null)
        {
            var model = new MethodCallExpressionModel();
            foreach (var argument in call.Arguments)
            {
                model.Args.Add(IsEvaluable(argument)
                    ? new MethodCallExpressionArgs { MemberValue = Evaluate(argument) }
                    : new MethodCallExpressionArgs { MemberName = Value(argument) });
            }
            return external.MethodValue(model, Db.CurrentConnectionConfig.DbType, new ExpressionContext());
        }
        var name = call.Method.Name;
        // string.Contains/StartsWith/EndsWith.
        if (call.Method.DeclaringType == typeof(string) && call.Object != null && call.Arguments.Count >= 1 && name is "Contains" or "StartsWith" or "EndsWith")
            return Like(call.Object, call.Arguments[0], name);
        if (name == "IsNullOrEmpty" && call.Method.DeclaringType == typeof(string))
        {
            var value = Value(call.Arguments[0]);
            return $"({value} IS NULL OR {value} = '')";
        }
        if (name == "Contains")
        {
            // list.Contains(x), Enumerable.Contains(list, x), and MemoryExtensions.Contains(span, x) for arrays.
            var source = call.Object ?? call.Arguments[0];
            var item = call.Object != null ? call.Arguments[0] : call.Arguments[1];
            source = UnwrapSpan(source);
            if (IsEvaluable(source))
            {
                var values = ((IEnumerable)Evaluate(source) ?? Array.Empty<object>()).Cast<object>().ToList();
                if (values.Count == 0) return "1=0";
                return $"{Value(item)} IN ({string.Join(",", values.Select(v => v == null ? "NULL" : AddParameter(v)))})";
            }
        }
        throw new NotSupportedException($"The method {call.Method.DeclaringType?.Name}.{name} has no SQL translation");
    }

    private string Like(Expression target, Expression pattern, string kind)
    {
        var column = Value(target);
        if (IsEvaluable(pattern))
        {
            var text = Evaluate(pattern)?.ToString() ?? "";
            text = text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            return $"{column} LIKE {AddParameter(kind == "StartsWith" ? text + "%" : kind == "EndsWith" ? "%" + text : "%" + text + "%")}";
        }
        var value = Value(pattern);
        return $"{column} LIKE {(kind == "StartsWith" ? $"CONCAT({value}, '%')" : kind == "EndsWith" ? $"CONCAT('%', {value})" : $"CONCAT('%', {value}, '%')")}";
    }

    private static Expression UnwrapSpan(Expression e) => e switch
    {
        MethodCallExpression { Method.Name: "op_Implicit" } implicitCall => implicitCall.Arguments[0],
        UnaryExpression { Method.Name: "op_Implicit" } implicitConvert => implicitConvert.Operand,
        _ => e,
    };

    private static Expression StripConvert(Expression e)
    {
        while (e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.Quote } unary) e = unary.Operand;
        return e;
    }

    private SqlFuncExternal FindExternal(MethodCallExpression call) =>
        call.Object == null
            ? Db.CurrentConnectionConfig?.ConfigureExternalServices?.SqlFuncServices?.FirstOrDefault(f => f.UniqueMethodName == call.Method.Name)
            : null;

    private bool IsNull(Expression e) => IsEvaluable(e) && Evaluate(e) == null;

    /// <summary>True when the expression uses no lambda parameter and no SQL-only function, so it can run here.</summary>
    private bool IsEvaluable(Expression e)
    {
        var finder = new SqlOnlyFinder(this);
        finder.Visit(e);
        return !finder.Found;
    }

    private static object Evaluate(Expression e)
    {
        switch (e)
        {
            case ConstantExpression constant:
                return constant.Value;
            case MemberExpression { Member: FieldInfo field } member:
                return field.GetValue(member.Expression == null ? null : Evaluate(member.Expression));
            case MemberExpression { Member: PropertyInfo property } member when member.Expression == null || !member.Expression.Type.IsValueType:
                var owner = member.Expression == null ? null : Evaluate(member.Expression);
                return property.GetValue(owner);
        }
        return Expression.Lambda<Func<object>>(Expression.Convert(e, typeof(object))).Compile()();
    }

    private sealed class SqlOnlyFinder : ExpressionVisitor
    {
        private readonly SqlTranslator owner;
        public SqlOnlyFinder(SqlTranslator owner) { this.owner = owner; }
        public bool Found { get; private set; }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            if (owner.bound.ContainsKey(node)) Found = true;
            return node;
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (owner.FindExternal(node) != null) Found = true;
            return Found ? node : base.VisitMethodCall(node);
        }
    }
}
