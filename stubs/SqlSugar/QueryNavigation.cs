// Part of the stand-in for SqlSugar: loads the [Navigate] properties named by IncludesByNameString into query results.
using System.Collections;
using System.Reflection;

namespace SqlSugar;

/// <summary>
/// Keys as the library's cascades write them: OneToOne/OneToMany children hold the parent's key in
/// their Name column (the parent's key is its primary key, or its Name2 property when given);
/// ManyToMany goes through the mapping type, whose Name holds this side's id and Name2 the other's.
/// </summary>
internal static class NavigationLoader
{
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;

    internal static async Task LoadAsync(SqlSugarClient db, List<object> rows, Type rowType, List<string[]> paths)
    {
        if (paths.Count == 0 || rows.Count == 0) return;
        // Paths sharing a start are loaded once: "A,B" and "A,C" load A, then B and C into it.
        await LoadLevelAsync(db, rows, rowType, paths.Where(p => p.Length > 0).ToList());
    }

    private static async Task LoadLevelAsync(SqlSugarClient db, List<object> parents, Type parentType, List<string[]> paths)
    {
        foreach (var group in paths.GroupBy(p => p[0]))
        {
            var property = parentType.GetProperty(group.Key, Flags);
            var navigate = property?.GetCustomAttribute<Navigate>();
            if (navigate == null || parents.Count == 0) continue;
            var isList = property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType);
            var childType = isList ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
            var children = navigate.GetNavigateType() == NavigateType.ManyToMany
                ? await LoadManyToManyAsync(db, parents, parentType, property, navigate, childType)
                : await LoadByForeignKeyAsync(db, parents, parentType, property, navigate, childType, isList);
            var rest = group.Where(p => p.Length > 1).Select(p => p[1..]).ToList();
            if (rest.Count > 0) await LoadLevelAsync(db, children, childType, rest);
        }
    }

    private static async Task<List<object>> LoadByForeignKeyAsync(SqlSugarClient db, List<object> parents, Type parentType, PropertyInfo property, Navigate navigate, Type childType, bool isList)
    {
        var parentKey = navigate.GetName2() != null ? parentType.GetProperty(navigate.GetName2(), Flags) : PrimaryKey(db, parentType);
        var childKey = childType.GetProperty(navigate.GetName(), Flags);
        var children = await QueryInAsync(db, childType, navigate.GetName(), parents.Select(p => parentKey.GetValue(p)));
        var byKey = children.ToLookup(c => childKey.GetValue(c)?.ToString());
        foreach (var parent in parents)
        {
            var mine = byKey[parentKey.GetValue(parent)?.ToString()];
            property.SetValue(parent, isList ? ToList(property.PropertyType, childType, mine) : mine.FirstOrDefault());
        }
        return children;
    }

    private static async Task<List<object>> LoadManyToManyAsync(SqlSugarClient db, List<object> parents, Type parentType, PropertyInfo property, Navigate navigate, Type childType)
    {
        var mappingType = navigate.GetMappingType();
        var parentKey = PrimaryKey(db, parentType);
        var childKey = PrimaryKey(db, childType);
        var thisSide = mappingType.GetProperty(navigate.GetName(), Flags);
        var otherSide = mappingType.GetProperty(navigate.GetName2(), Flags);
        var links = await QueryInAsync(db, mappingType, navigate.GetName(), parents.Select(p => parentKey.GetValue(p)));
        var children = await QueryInAsync(db, childType, childKey.Name, links.Select(l => otherSide.GetValue(l)));
        var childById = children.GroupBy(c => childKey.GetValue(c)?.ToString()).ToDictionary(g => g.Key ?? "", g => g.First());
        var linksByParent = links.ToLookup(l => thisSide.GetValue(l)?.ToString());
        foreach (var parent in parents)
        {
            var mine = linksByParent[parentKey.GetValue(parent)?.ToString()]
                .Select(l => childById.GetValueOrDefault(otherSide.GetValue(l)?.ToString() ?? ""))
                .Where(c => c != null);
            property.SetValue(parent, ToList(property.PropertyType, childType, mine));
        }
        return children;
    }

    private static PropertyInfo PrimaryKey(SqlSugarClient db, Type type) =>
        db.EntityMaintenance.GetEntityInfo(type).Columns.FirstOrDefault(c => c.IsPrimarykey)?.PropertyInfo
        ?? type.GetProperty("Id", Flags)
        ?? throw new InvalidOperationException($"{type.Name} has no primary key to navigate by");

    /// <summary>Rows of the entity whose property's column holds one of the keys (the entity's table filters apply).</summary>
    private static async Task<List<object>> QueryInAsync(SqlSugarClient db, Type entityType, string propertyName, IEnumerable<object> keys)
    {
        var values = keys.Where(k => k != null).Distinct().ToList();
        if (values.Count == 0) return new List<object>();
        var builder = new QueryBuilder(db, entityType, null);
        var column = SqlTranslator.Quote(db.EntityMaintenance.GetDbColumnName(propertyName, entityType));
        var translator = builder.Translator();
        builder.Wheres.Add($"{column} IN ({string.Join(",", values.Select(translator.AddParameter))})");
        return await builder.ToListAsync(entityType);
    }

    private static IList ToList(Type propertyType, Type childType, IEnumerable<object> items)
    {
        var list = (IList)Activator.CreateInstance(propertyType.IsInterface || propertyType.IsArray ? typeof(List<>).MakeGenericType(childType) : propertyType);
        foreach (var item in items) list.Add(item);
        return list;
    }
}
