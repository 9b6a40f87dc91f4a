// Part of the stand-in for SqlSugar: the state of one query and the SELECT it gives, run through the client.
using System.Linq.Expressions;
using System.Text;

namespace SqlSugar;

/// <summary>
/// One query, changed in place by every builder call. Values go as parameters into Pars, which a
/// MergeTable'd query shares with the query it wraps, so their parameter names never clash.
/// </summary>
internal sealed class QueryBuilder
{
    internal QueryBuilder(SqlSugarClient db, Type entityType, string alias)
    {
        Db = db;
        EntityType = entityType;
        Alias = alias;
        if (entityType != null)
        {
            TableName = db.EntityMaintenance.GetTableName(entityType);
            if (!string.IsNullOrEmpty(alias)) AliasTypes[alias] = entityType;
        }
    }

    internal SqlSugarClient Db { get; }
    /// <summary>The entity of the main table (null for object queries and raw SQL).</summary>
    internal Type EntityType { get; }
    internal string TableName { get; set; }
    internal string Alias { get; set; }
    /// <summary>The query this one selects from (MergeTable).</summary>
    internal QueryBuilder Inner { get; set; }
    /// <summary>Raw SQL this one selects from (SqlQueryable).</summary>
    internal string FromSql { get; set; }
    internal Dictionary<string, Type> AliasTypes { get; } = new();
    internal List<(JoinType Type, string Alias, string Sql)> Joins { get; } = new();
    internal List<string> Selects { get; set; }
    /// <summary>Unquoted, lower-cased select expression (e.g. u.user_name) → the name it is selected as.</summary>
    internal Dictionary<string, string> ProjectedFields { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal List<string> Wheres { get; } = new();
    internal List<string> OrderBys { get; } = new();
    internal List<string> GroupBys { get; } = new();
    internal List<string> Havings { get; } = new();
    internal List<SugarParameter> Pars { get; set; } = new();
    internal bool IsDistinct { get; set; }
    internal int? TakeNum { get; set; }
    internal int? SkipNum { get; set; }
    internal HashSet<Type> ClearedFilters { get; } = new();
    /// <summary>Navigation paths to load into the results (IncludesByNameString).</summary>
    internal List<string[]> Includes { get; set; } = new();

    /// <summary>Columns of a merged or raw-SQL query are the projected names.</summary>
    private bool Projected => Inner != null || FromSql != null;

    internal SqlTranslator Translator(List<SugarParameter> pars = null) => new(Db, pars ?? Pars) { ProjectedNames = Projected };

    internal void AddJoin(Type joinType, Dictionary<string, Type> aliases, FormattableString on, JoinType type)
    {
        foreach (var pair in aliases) AliasTypes.TryAdd(pair.Key, pair.Value);
        // The join's alias is the first name of its type that is neither the main table nor joined yet.
        var alias = aliases.Where(pair => pair.Value == joinType && pair.Key != Alias && Joins.All(j => j.Alias != pair.Key))
            .Select(pair => pair.Key).FirstOrDefault()
            ?? throw new ArgumentException($"No alias of {joinType.Name} is left to join");
        var onSql = string.IsNullOrWhiteSpace(on?.Format) ? null
            : Translator().Translate(DynamicCoreHelper.GetWhere(aliases, StripLambdaHead(on)), aliases.Keys.ToArray());
        Joins.Add((type, alias, $"{SqlTranslator.Quote(Db.EntityMaintenance.GetTableName(joinType))} {SqlTranslator.Quote(alias)}" + (onSql == null ? "" : " ON " + onSql)));
    }

    private static string JoinSql((JoinType Type, string Alias, string Sql) join, bool fullAsRight) => join.Type switch
    {
        JoinType.Inner => "INNER JOIN ",
        JoinType.Right => "RIGHT JOIN ",
        JoinType.Cross => "CROSS JOIN ",
        JoinType.Full when fullAsRight => "RIGHT JOIN ",
        _ => "LEFT JOIN ",
    } + join.Sql;

    /// <summary>"(u, d) => u.A == d.B" or "u.A == d.B": the text after the lambda arrow, parameters being the aliases.</summary>
    private static FormattableString StripLambdaHead(FormattableString text)
    {
        var arrow = text.Format.IndexOf("=>", StringComparison.Ordinal);
        return arrow < 0 ? text : System.Runtime.CompilerServices.FormattableStringFactory.Create(text.Format[(arrow + 2)..], text.GetArguments());
    }

    /// <summary>Select from a lambda whose parameters are named by the query's aliases (DynamicCoreHelper.GetMember).</summary>
    internal void Select(LambdaExpression lambda)
    {
        var aliases = lambda.Parameters.Select(p => lambda.Parameters.Count == 1 && !AliasTypes.ContainsKey(p.Name) ? Alias : p.Name).ToArray();
        Selects = new List<string>();
        ProjectedFields.Clear();
        foreach (var member in Translator().TranslateMembers(lambda, aliases))
        {
            if (member.Key == null)
            {
                Selects.Add(member.Value);
                continue;
            }
            Selects.Add($"{member.Value} AS {SqlTranslator.Quote(member.Key)}");
            ProjectedFields[member.Value.Replace("`", "")] = member.Key;
        }
    }

    internal void Select(List<SelectModel> models)
    {
        Selects = new List<string>();
        ProjectedFields.Clear();
        foreach (var model in models.Where(m => m.AsName == null || !ProjectedFields.ContainsValue(m.AsName)))
        {
            var field = SqlTranslator.QuoteParts(model.FieldName.ToString());
            Selects.Add(model.AsName == null ? field : $"{field} AS {SqlTranslator.Quote(model.AsName)}");
            if (model.AsName != null) ProjectedFields[field.Replace("`", "")] = model.AsName;
        }
    }

    internal void Where(LambdaExpression lambda) => Wheres.Add(Translator().Translate(lambda, Alias));

    /// <summary>Where from dynamic-LINQ text "it => it.X == 1": the lambda's parameter is the main table.</summary>
    internal void Where(Dictionary<string, Type> aliases, FormattableString text)
    {
        var arrow = text.Format.IndexOf("=>", StringComparison.Ordinal);
        if (arrow < 0)
        {
            Wheres.Add(Translator().Translate(DynamicCoreHelper.GetWhere(aliases, text), aliases.Keys.ToArray()));
            return;
        }
        var parameter = text.Format[..arrow].Trim().Trim('(', ')').Trim();
        var lambda = DynamicCoreHelper.GetWhere(new Dictionary<string, Type> { { parameter, EntityType ?? aliases.Values.First() } }, StripLambdaHead(text));
        Wheres.Add(Translator().Translate(lambda, Alias));
    }

    internal void Where(List<IConditionalModel> models)
    {
        var sql = ConditionalSql.Build(models, Pars, FieldSql);
        if (!string.IsNullOrEmpty(sql)) Wheres.Add(sql);
    }

    /// <summary>A conditional model's field: in a merged query, the name the inner query selected that column as.</summary>
    private string FieldSql(string fieldName)
    {
        if (Inner != null)
        {
            var key = fieldName.Replace("`", "").Trim();
            var column = key.Split('.').Last();
            var name = Inner.ProjectedFields.TryGetValue(key, out var projected) ? projected
                : Inner.ProjectedFields.Where(pair => pair.Key.Split('.').Last().Equals(column, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => pair.Value).SingleOrDefault() ?? column;
            return SqlTranslator.Quote(Alias) + "." + SqlTranslator.Quote(name);
        }
        return SqlTranslator.QuoteParts(fieldName.Replace("`", ""));
    }

    internal void OrderByProperty(string propertyName, OrderByType type)
    {
        var property = EntityType?.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)
            ?? throw new ArgumentException($"OrderByPropertyName: {EntityType?.Name} has no property {propertyName}");
        // Selected rows carry property names, which MariaDB's ORDER BY reads as the select aliases.
        var column = Projected || Selects != null ? SqlTranslator.Quote(property.Name)
            : (string.IsNullOrEmpty(Alias) ? "" : SqlTranslator.Quote(Alias) + ".") + SqlTranslator.Quote(Db.EntityMaintenance.GetDbColumnName(property.Name, EntityType));
        OrderBys.Add(column + (type == OrderByType.Desc ? " DESC" : " ASC"));
    }

    /// <summary>Column list of a value lambda: it => it.X, or it => new { it.X, it.Y }.</summary>
    internal string Columns(LambdaExpression lambda) =>
        string.Join(", ", Translator().TranslateMembers(lambda, Alias).Select(m => m.Value));

    internal QueryBuilder Merge()
    {
        return new QueryBuilder(Db, EntityType, "MergeTable") { TableName = null, Inner = this, Pars = Pars, Includes = Includes };
    }

    /// <summary>The SELECT; table filters apply to the main table of the innermost query unless cleared here or in a query wrapping it.</summary>
    internal string Build(List<SugarParameter> pars, bool paged = true, IEnumerable<Type> cleared = null)
    {
        var clearedAll = ClearedFilters.Concat(cleared ?? Array.Empty<Type>()).ToList();
        var select = "SELECT " + (IsDistinct ? "DISTINCT " : "")
            + (Selects != null && Selects.Count > 0 ? string.Join(", ", Selects) : Projected || string.IsNullOrEmpty(Alias) ? "*" : SqlTranslator.Quote(Alias) + ".*");
        string from;
        if (Inner != null) from = $"({Inner.Build(pars, true, clearedAll)}) {SqlTranslator.Quote(Alias)}";
        else if (FromSql != null) from = $"({FromSql}) {SqlTranslator.Quote(Alias)}";
        else from = SqlTranslator.Quote(TableName) + (string.IsNullOrEmpty(Alias) ? "" : " " + SqlTranslator.Quote(Alias));

        var wheres = new List<string>(Wheres);
        if (EntityType != null && !Projected)
        {
            foreach (var filter in Db.QueryFilter.Filters.Where(f => f.Type.IsAssignableFrom(EntityType) && !clearedAll.Contains(f.Type)))
                wheres.Add(new SqlTranslator(Db, pars) { ParameterTypes = new[] { EntityType } }.Translate(filter.Expression, Alias));
        }

        string Body(string joins, string extraWhere)
        {
            var sb = new StringBuilder(select).Append(" FROM ").Append(from);
            if (joins.Length > 0) sb.Append(' ').Append(joins);
            var all = extraWhere == null ? wheres : wheres.Append(extraWhere).ToList();
            if (all.Count > 0) sb.Append(" WHERE ").Append(string.Join(" AND ", all.Select(w => "(" + w + ")")));
            if (GroupBys.Count > 0) sb.Append(" GROUP BY ").Append(string.Join(", ", GroupBys));
            if (Havings.Count > 0) sb.Append(" HAVING ").Append(string.Join(" AND ", Havings.Select(h => "(" + h + ")")));
            return sb.ToString();
        }

        string sql;
        if (Joins.All(j => j.Type != JoinType.Full))
        {
            sql = Body(string.Join(" ", Joins.Select(j => JoinSql(j, false))), null);
        }
        else
        {
            // MariaDB has no FULL JOIN: the left-joined rows, then the right side's rows that matched no row of the main table.
            var primaryKey = Db.EntityMaintenance.GetEntityInfo(EntityType).Columns.FirstOrDefault(c => c.IsPrimarykey)?.DbColumnName ?? "Id";
            var unmatched = SqlTranslator.Quote(Alias) + "." + SqlTranslator.Quote(primaryKey) + " IS NULL";
            sql = $"SELECT * FROM ({Body(string.Join(" ", Joins.Select(j => JoinSql(j, false))), null)} UNION ALL "
                + $"{Body(string.Join(" ", Joins.Select(j => JoinSql(j, true))), unmatched)}) `FullJoin`";
        }
        if (!paged) return sql;
        if (OrderBys.Count > 0) sql += " ORDER BY " + string.Join(", ", OrderBys);
        if (TakeNum != null || SkipNum != null) sql += $" LIMIT {SkipNum ?? 0}, {(TakeNum?.ToString() ?? "18446744073709551615")}";
        return sql;
    }

    internal async Task<int> CountAsync()
    {
        var pars = new List<SugarParameter>(Pars);
        var sql = $"SELECT COUNT(*) FROM ({Build(pars, false)}) `CountTable`";
        return Convert.ToInt32(await Db.ScalarAsync(sql, pars));
    }

    internal async Task<List<T>> ToListAsync<T>(int? skip = null, int? take = null)
    {
        var pars = new List<SugarParameter>(Pars);
        var sql = Build(pars);
        // A page of a query that has its own Take/Skip is cut from that query's rows.
        if (take != null) sql = (TakeNum == null && SkipNum == null ? sql : $"SELECT * FROM ({sql}) `PageTable`") + $" LIMIT {skip ?? 0}, {take}";
        var rows = await Db.QueryListAsync<T>(sql, pars);
        await NavigationLoader.LoadAsync(Db, rows.Cast<object>().ToList(), typeof(T), Includes);
        return rows;
    }

    internal async Task<List<object>> ToListAsync(Type rowType)
    {
        var pars = new List<SugarParameter>(Pars);
        var rows = await Db.QueryListAsync(rowType, Build(pars), pars);
        await NavigationLoader.LoadAsync(Db, rows, rowType, Includes);
        return rows;
    }

    /// <summary>The SQL with its values written in, to be run again as SqlQueryable.</summary>
    internal string ToSqlString()
    {
        var pars = new List<SugarParameter>(Pars);
        return UtilMethods.GetNativeSql(Build(pars), pars.ToArray());
    }
}
