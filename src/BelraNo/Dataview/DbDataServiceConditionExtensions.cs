/*
 * Turns a query condition group into a JSON array holding a conditional list, and order conditions
 * into OrderByModel lists, resolving each requested field to an SQL column expression by
 * reflecting over the entity type. ToConditionalJson walks the group in order. A connector word
 * only updates a shared ref integer and yields null, which is filtered out. The next condition or
 * nested group is tagged with that integer as its Key. GetFieldSqlExpr follows JoinColumn
 * attributes recursively into the joined type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BelraNo.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace BelraNo.Dataview;
public static partial class DbDataServiceConditionExtensions
{
    /// <summary>
    /// Throws when the property is missing, or when a join column has no TableJoinAttribute with
    /// the same alias.
    /// </summary>
    internal static string GetFieldSqlExpr(this Type entityType, string name, string? alias = null)
    {
        // The exact name is tried first, then its ToUpperCamelCase form.
        var prop = entityType.GetProperty(name) ?? entityType.GetProperty(name.ToUpperCamelCase());
        if (prop == null)
            throw new Exception($"未找到字段【{name}】定义！");

        if (prop.GetCustomAttribute<JoinColumnAttribute>(true) is not JoinColumnAttribute joinCol)
        {
            var col = prop.GetCustomAttribute<SugarColumn>(true);
            var attr = entityType.GetCustomAttribute<DataviewAttribute>();
            // SugarColumn's ColumnName wins when set; otherwise the property name goes through
            // ToUnderline.
            var clName = col != null && !string.IsNullOrEmpty(col.ColumnName) ? col.ColumnName : prop.Name.ToUnderline();
            // An explicit alias beats the Dataview alias. With neither, the bare column is
            // returned; with alias "t" and column "user_name" the result is "t.user_name".
            alias ??= attr?.Alias;
            return string.IsNullOrEmpty(alias) ? $"{clName}" : $"{alias}.{clName}";
        }
        else
        {
            var refType = entityType.GetCustomAttributes<TableJoinAttribute>().FirstOrDefault(item => item.Alias == joinCol.Alias)?.Type;
            if (refType != null)
            {
                // The column is resolved in the joined type, keeping the caller's alias if given,
                // else the join alias.
                return refType.GetFieldSqlExpr(joinCol.Name, alias ?? joinCol.Alias);
            }
            else
            {
                throw new Exception($"{joinCol.Alias}.{joinCol.Name} 连表字段配置异常，为找到对应连表定义！");
            }
        }
    }

    public static JArray ToConditionalJson<T>(this QueryConditionGroup thisQcg) where T : class, IDataEntity
    {
        return ToConditionalJson(thisQcg, typeof(T));
    }

    public static JArray ToConditionalJson(this QueryConditionGroup thisQcg, Type entityType)
    {
        // -1 means no connector seen yet. It is never reset after use, so for [c1, "or", c2, c3]
        // the keys are -1, 1, 1.
        var prevConditionalConnector = -1;
        var omap = new ConditionOperatorCharMap();
        return new JArray
        {
            new JObject {
                // A nested group contributes the first object of its own result as the Value.
                ["ConditionalList"] = new JArray((
                    from item in thisQcg
                    select item switch
                    {
                        JObject obj => ParseCondition(entityType, omap, ref prevConditionalConnector, obj),
                        QueryConditionGroup qcg => new JObject { ["Key"] = prevConditionalConnector, ["Value"] = qcg.ToConditionalJson(entityType)[0] },
                        _ => ParseJoin(item.ToString(), ref prevConditionalConnector),
                    })
                    .Where(item => item != null))
                }
        };
    }

    private static JObject? ParseJoin(string joinType, ref int prevConditionalConnector)
    {
        // Words other than AND or OR, in any case, give -1.
        prevConditionalConnector = joinType.ToUpper() switch
        {
            "AND" => 0,
            "OR" => 1,
            _ => -1
        };
        return null;
    }

    private static JObject ParseCondition(Type entityType, ConditionOperatorCharMap omap, ref int prevConditionalConnector, JObject obj)
    {
        //对输入的键进行清理并获取属性
        var fieldName = obj["f"] != null ? obj["f"]!.ToString().Trim() : null;
        // Unlike GetFieldSqlExpr, the upper-camel form is tried before the raw name.
        var prop = !string.IsNullOrEmpty(fieldName) ? entityType.GetProperty(fieldName.ToUpperCamelCase()) ?? entityType.GetProperty(fieldName) : null;
        if (prop == null)
            throw new Exception($"{fieldName} 字段不存在!");

        var fv = obj["v"];
        // A missing "o" means "="; the operator is lowercased and all whitespace is removed, so
        // "NOT IN" becomes "notin".
        var opkey = (obj["o"]?.ToString().Trim() ?? "=").ToLower();
        opkey = EmptyRegex().Replace(opkey, "");
        switch (opkey)
        {
            // "is" with JSON null becomes isnull; with any other value it is treated as "=".
            case "is":
                if (fv != null && fv.Type == JTokenType.Null)
                    opkey = "isnull";
                else
                    opkey = "=";
                break;
            case "=":
                if (fv != null && fv.Type == JTokenType.Null)
                    opkey = "isnull";
                break;
            case "!=":
                if (fv != null && fv.Type == JTokenType.Null)
                    opkey = "isnot";
                break;
            case "in":
            case "notin":
                // An array value such as [1,2] becomes the single string "1','2".
                if (fv != null && fv.Type == JTokenType.Array && fv is JArray inva)
                    fv = new JValue(string.Join("','", from v in inva select v.ToString()));
                break;
            default:
                break;
        }

        var csharpTypeName = prop.PropertyType.Name;
        if (prop.PropertyType.IsGenericType)
        {
            // For Nullable<T> the inner name is sent, so int? reports "Int32".
            if (prop.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                csharpTypeName = prop.PropertyType.GenericTypeArguments[0].Name;
        }

        return new JObject
        {
            ["Key"] = prevConditionalConnector,
            ["Value"] = new JObject{
                        ["FieldName"] = entityType.GetFieldSqlExpr(prop.Name, null),
                        ["FieldValue"] = fv,
                        ["ConditionalType"] = omap[opkey],
                        ["CSharpTypeName"] = csharpTypeName,
                    }
        };
    }

    public static List<OrderByModel> ToOrderByModelList<T>(this OrderByCondition order) where T : class, IDataEntity
    {
        // An "n" of "desc" in any case gives Desc; any other value or none gives Asc.
        return order.Select(item => new OrderByModel()
        {
            FieldName = typeof(T).GetFieldSqlExpr(item["f"]?.ToString()!),
            OrderByType = item["n"]?.ToString().ToLower() == "desc" ? OrderByType.Desc : OrderByType.Asc
        }).ToList();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex EmptyRegex();
}
