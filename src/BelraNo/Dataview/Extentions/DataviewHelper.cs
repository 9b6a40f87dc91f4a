/*
 * Selects a data-view type's properties by reflection for table queries and forms. It keeps
 * properties marked Navigate or with a non-ignored SugarColumn, plus JoinColumnAttribute for
 * queries only, and drops any property named in the ignore list; both filters start from
 * GetAllFields.
 */
using System.Linq.Expressions;
using System.Reflection;
using SqlSugar;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BelraNo.Dataview.Extentions;

public static class DataviewHelper {

    public static IEnumerable<PropertyInfo> GetAllFields(Type dvType) => dvType
        .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
        .ToList();
    public static IEnumerable<PropertyInfo> GetTableQueryFields(Type dvType, params string[] queryIgnores) {
        // Names passed by the caller replace the type's QueryIgnoresAttribute list; the attribute
        // is read only when no names are passed, and without it nothing is ignored.
        if (!queryIgnores.Any()) {
            queryIgnores = dvType.GetCustomAttribute<QueryIgnoresAttribute>()?.Fields ?? [];
        }

        return GetAllFields(dvType)
            .Where(fieldInfo => (fieldInfo.HasAttribute<Navigate>()
                || fieldInfo.HasAttribute<SugarColumn>()
                    && fieldInfo.GetCustomAttribute<SugarColumn>()?.IsIgnore != true
                || fieldInfo.HasAttribute<JoinColumnAttribute>())
                && !queryIgnores.Contains(fieldInfo.Name))
            .ToList();
    }

    public static IEnumerable<PropertyInfo> GetFormFields(Type dvType, params string[] ignores) => GetAllFields(dvType).
            Where(fieldInfo => (fieldInfo.HasAttribute<Navigate>()
                || fieldInfo.HasAttribute<SugarColumn>() && fieldInfo.GetCustomAttribute<SugarColumn>()?.IsIgnore != true)
                && !ignores.Contains(fieldInfo.Name)).ToList();

    public static List<object> ParsingExpr<T>(Expression expr) {
        var funcExprs = new List<(string funcName, string fieldName, string value)>();
        var items = new List<Expression> { expr };
        // Each binary node appends its operands to the list being iterated, so the walk is
        // breadth-first and stops once no new nodes are added.
        for (int i = 0; i < items.Count; i++) {
            if (items[i] is BinaryExpression binaryNode) {
                if (binaryNode.NodeType == ExpressionType.MemberAccess) {
                    continue;
                }
                items.Add(binaryNode.Left);
                items.Add(binaryNode.Right);
            }
        }

        return [];
    }
}
