/*
 * Turns a query condition group into the nested JSON condition structure, mapping each field name
 * to its SQL column expression through the entity type's reflection metadata. ToConditionalJson
 * walks the group's tokens in order: condition objects become entries, nested groups are
 * delegated, and connector strings only set the Key for the entries after them. GetFieldSqlExpr
 * resolves a property name to an "alias.column" string or a bare column.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BelraNo.Database;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace BelraNo.Dataview
{
    public static partial class QueryConditionGroupExtensions
    {
        /// <summary>
        /// Returns an empty string when neither the name nor its ToUpperCamelCase form matches a
        /// property, so callers must handle "".
        /// </summary>
        internal static string GetFieldSqlExpr(this Type entityType, string name)
        {
            var result = "";

            var entityField = entityType.GetProperty(name) ?? entityType.GetProperty(name.ToUpperCamelCase());
            if (entityField == null) return result;

            // A JoinColumnAttribute on the property names the joined column; a SugarColumn its own.
            var joinColumnAttr = entityField.GetCustomAttribute<JoinColumnAttribute>();
            var sugarColumnAttr = entityField.GetCustomAttribute<SugarColumn>();
            if (joinColumnAttr != null)
            {
                result = joinColumnAttr.Alias + "." + joinColumnAttr.Name;
            }
            else
            {
                var dataviewAttr = entityType.GetCustomAttribute<DataviewAttribute>();
                // A non-empty SugarColumn ColumnName wins; otherwise the property name goes
                // through ToUnderline.
                var fieldName = !string.IsNullOrEmpty(sugarColumnAttr?.ColumnName) ? sugarColumnAttr.ColumnName : entityField.Name.ToUnderline();
                // With a Dataview alias "t", a property with no attributes yields "t." followed by
                // its ToUnderline name; with no alias, the bare column.
                result = dataviewAttr != null && !string.IsNullOrEmpty(dataviewAttr.Alias) ? dataviewAttr.Alias + "." + fieldName : fieldName ?? "";
            }
            return result;
        }

        /// <summary>
        /// 查询条件组转为json结构
        /// </summary>
        /// <param name="thisQcg"></param>
        /// <returns></returns>
        public static JArray ToConditionalJson<T>(this QueryConditionGroup thisQcg)
            where T : class, IDataEntity
        {
            // Starts at -1, meaning no connector yet. Connector tokens overwrite it and nothing
            // resets it, so entries with no connector between them share the last value.
            int prevConditionalConnector = -1;
            var omap = new ConditionOperatorCharMap();
            Type entityType = typeof(T);

            return new JArray() {
                    new JObject() {
                        ["ConditionalList"] = new JArray(
                            thisQcg
                            .Select<JToken, JObject>(item =>
                            {
                                if (item is JObject jitem)
                                {
                                    // A missing or blank "f" yields null, which the Where below
                                    // drops, so such entries are skipped silently.
                                    var f = jitem["f"] != null ? jitem["f"]!.ToString().Trim().ToUpperCamelCase() : null;
                                    if (string.IsNullOrEmpty(f))
                                    {
                                        return null;
                                    }
                                    // Unlike GetFieldSqlExpr, this lookup tries only the converted
                                    // name, and a miss throws.
                                    var entityField= entityType.GetProperty(f);
                                    if (entityField == null)
                                    {
                                        throw new Exception($"{f} 字段不存在!");
                                    }

                                    var data = jitem["v"];
                                    var o = jitem["o"]?.ToString().Trim() ?? "=";
                                    // Removing all whitespace lets "is not" become "isnot" and "IS
                                    // NULL" become "isnull".
                                    var lower_o = EmptyRegex().Replace(o.ToLower(), "");
                                    if (lower_o == "is") lower_o = "isnull";

                                    // A null value with "=" (also the default when "o" is absent)
                                    // becomes an isnull check. Example: {f:"name", v:null} gets
                                    // "isnull".
                                    if (lower_o == "=" && data != null && data.Type == JTokenType.Null)
                                    {
                                        lower_o = "isnull";
                                    }
                                    else if (lower_o == "!=" && data != null && data.Type == JTokenType.Null)
                                    {
                                        lower_o = "isnot";
                                    }

                                    // Nullable types are unwrapped, so an int? property reports
                                    // "Int32" rather than "Nullable`1".
                                    var propTypeName = entityField.PropertyType.Name;
                                    if (entityField.PropertyType.IsGenericType && entityField.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                                    {
                                        propTypeName = entityField.PropertyType.GenericTypeArguments[0].Name;
                                    }

                                    // Example: tokens [{f:"age", o:">", v:3}, "or", {f:"name",
                                    // v:null}] give two entries, the first with Key -1 and the
                                    // second with Key 1.
                                    return new JObject() {
                                        ["Key"] = prevConditionalConnector,     // and: 0; or: 1
                                        ["Value"] = new JObject() {
                                            ["FieldName"] = entityType.GetFieldSqlExpr(f),
                                            ["FieldValue"] = data,
                                            ["ConditionalType"] = omap[lower_o],
                                            ["CSharpTypeName"] = propTypeName
                                        }
                                    };
                                }
                                else if (item is QueryConditionGroup qcg)
                                {
                                    // The nested group keeps the connector in force before it;
                                    // only the first element of the delegated result is used.
                                    return new JObject()
                                    {
                                        ["Key"] = prevConditionalConnector,
                                        ["Value"] = DbDataServiceConditionExtensions.ToConditionalJson<T>(qcg)[0]
                                    };
                                }
                                else
                                {
                                    // Comparison is case-insensitive; any string other than AND/OR
                                    // sets the connector back to -1, and the token itself produces
                                    // no entry.
                                    var tsym = item.ToString().ToUpper();
                                    prevConditionalConnector = tsym switch
                                    {
                                        "AND" => 0,
                                        "OR" => 1,
                                        _ => -1,
                                    };
                                    return null;
                                }
                            })
                            .Where(item => item != null)
                        ),
                    }
                };
        }

        /// <summary>
        /// Matches runs of whitespace, used to normalize operator text.
        /// </summary>
        [GeneratedRegex("\\s+")]
        private static partial Regex EmptyRegex();
    }
}
