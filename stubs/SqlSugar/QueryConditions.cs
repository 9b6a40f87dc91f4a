// Part of the stand-in for SqlSugar: conditional models read from JSON and the WHERE text they give.
using Newtonsoft.Json.Linq;

namespace SqlSugar;

internal sealed class ContextMethods : IContextMethods
{
    public ContextMethods(SqlSugarClient db) { Db = db; }
    internal SqlSugarClient Db { get; }

    /// <summary>
    /// [{"ConditionalList":[{"Key":-1|0|1,"Value":{"FieldName":…,"FieldValue":…,"ConditionalType":n,"CSharpTypeName":…}}
    /// or {"Key":…,"Value":{"ConditionalList":[…]}}]}]: each group becomes a ConditionalTree.
    /// </summary>
    public List<IConditionalModel> JsonToConditionalModels(string json)
    {
        // Values stay as written: a date-like text is not turned into a date and back.
        using var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(json)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
        return JArray.Load(reader).OfType<JObject>().Select(group => (IConditionalModel)ReadGroup(group)).ToList();
    }

    private static ConditionalTree ReadGroup(JObject group)
    {
        var tree = new ConditionalTree();
        foreach (var item in group["ConditionalList"] as JArray ?? new JArray())
        {
            var key = item["Key"]?.Value<int>() == 1 ? WhereType.Or : WhereType.And;
            var value = (JObject)item["Value"];
            if (value["ConditionalList"] != null)
            {
                tree.ConditionalList.Add(new(key, ReadGroup(value)));
                continue;
            }
            var fieldValue = value["FieldValue"];
            tree.ConditionalList.Add(new(key, new ConditionalModel
            {
                FieldName = value["FieldName"]?.ToString(),
                FieldValue = fieldValue == null || fieldValue.Type == JTokenType.Null ? null : fieldValue.ToString(),
                ConditionalType = (ConditionalType)(value["ConditionalType"]?.Value<int>() ?? 0),
                CSharpTypeName = value["CSharpTypeName"]?.ToString(),
            }));
        }
        return tree;
    }
}

/// <summary>The WHERE text of conditional models; each model's field is turned into SQL by fieldSql.</summary>
internal static class ConditionalSql
{
    internal static string Build(List<IConditionalModel> models, List<SugarParameter> pars, Func<string, string> fieldSql)
    {
        var parts = models.Select(m => Model(m, pars, fieldSql)).Where(s => !string.IsNullOrEmpty(s)).ToList();
        return string.Join(" AND ", parts);
    }

    private static string Model(IConditionalModel model, List<SugarParameter> pars, Func<string, string> fieldSql)
    {
        switch (model)
        {
            case ConditionalTree tree:
                return Group(tree.ConditionalList, pars, fieldSql);
            case ConditionalModel condition:
                return Condition(condition, pars, fieldSql);
        }
        throw new NotSupportedException($"{model.GetType().Name} is not a conditional model");
    }

    private static string Group(IEnumerable<KeyValuePair<WhereType, IConditionalModel>> items, List<SugarParameter> pars, Func<string, string> fieldSql)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var item in items)
        {
            var sql = Model(item.Value, pars, fieldSql);
            if (string.IsNullOrEmpty(sql)) continue;
            // The first condition's key only says it starts the group.
            if (sb.Length > 0) sb.Append(item.Key == WhereType.Or ? " OR " : " AND ");
            sb.Append(sql);
        }
        return sb.Length == 0 ? "" : "(" + sb + ")";
    }

    private static string Condition(ConditionalModel model, List<SugarParameter> pars, Func<string, string> fieldSql)
    {
        var field = fieldSql(model.FieldName);
        var text = model.FieldValue;
        string Par(object value)
        {
            var name = "@p" + pars.Count;
            pars.Add(new SugarParameter(name, value));
            return name;
        }
        string Like(string pattern) => Par(pattern.Replace("{v}", (text ?? "").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")));
        string In()
        {
            var items = string.IsNullOrEmpty(text) ? Array.Empty<string>() : text.Split(text.Contains("','") ? "','" : ",");
            return string.Join(",", items.Select(v => Par(ToValue(v, model.CSharpTypeName))));
        }
        switch (model.ConditionalType)
        {
            case ConditionalType.Like: return $"{field} LIKE {Like("%{v}%")}";
            case ConditionalType.LikeLeft: return $"{field} LIKE {Like("{v}%")}";
            case ConditionalType.LikeRight: return $"{field} LIKE {Like("%{v}")}";
            case ConditionalType.NoLike: return $"{field} NOT LIKE {Like("%{v}%")}";
            case ConditionalType.In:
                var inList = In();
                return inList.Length == 0 ? "1=0" : $"{field} IN ({inList})";
            case ConditionalType.NotIn:
                var notInList = In();
                return notInList.Length == 0 ? "1=1" : $"{field} NOT IN ({notInList})";
            case ConditionalType.EqualNull:
                return string.IsNullOrEmpty(text) ? $"{field} IS NULL" : $"{field} = {Par(ToValue(text, model.CSharpTypeName))}";
            case ConditionalType.IsNot:
                return string.IsNullOrEmpty(text) ? $"{field} IS NOT NULL" : $"{field} <> {Par(ToValue(text, model.CSharpTypeName))}";
        }
        // Condition types other than those handled above and listed here throw
        // NotSupportedException in this stub. SqlSugar has SQL for more of them.
        var op = model.ConditionalType switch
        {
            ConditionalType.Equal => "=",
            ConditionalType.NoEqual => "<>",
            ConditionalType.GreaterThan => ">",
            ConditionalType.GreaterThanOrEqual => ">=",
            ConditionalType.LessThan => "<",
            ConditionalType.LessThanOrEqual => "<=",
            _ => throw new NotSupportedException($"ConditionalType {model.ConditionalType} has no SQL"),
        };
        return $"{field} {op} {Par(ToValue(text, model.CSharpTypeName))}";
    }

    /// <summary>The text value as the C# type named (Int32, Int64, Decimal, DateTime, Boolean, …); text for other names.</summary>
    private static object ToValue(string text, string typeName)
    {
        if (text == null) return null;
        var type = string.IsNullOrEmpty(typeName) ? null : Type.GetType("System." + typeName);
        if (type == null || type == typeof(string) || !typeof(IConvertible).IsAssignableFrom(type)) return text;
        return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}
