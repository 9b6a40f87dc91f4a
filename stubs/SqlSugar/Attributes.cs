// Stand-in for SqlSugar (not served by any registry here): the mapping attributes and enums
// that the library's entities and queries use.
namespace SqlSugar;

public enum DbType { MySql, SqlServer }

public enum InitKeyType { Attribute }

public enum OrderByType { Asc, Desc }

public enum JoinType { Inner, Left, Right, Full, Cross }

public enum NavigateType { OneToOne, OneToMany, ManyToMany }

[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class SugarTable : Attribute
{
    public SugarTable(string tableName) { TableName = tableName; }
    public string TableName { get; set; }
    public bool IsDisabledUpdateAll { get; set; }
}

[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class SugarColumn : Attribute
{
    public string ColumnName { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsIgnore { get; set; }
    public bool IsNullable { get; set; }
    public int Length { get; set; }
    public int DecimalDigits { get; set; }
    public string ColumnDataType { get; set; }
    public string DefaultValue { get; set; }
    public bool IsOnlyIgnoreInsert { get; set; }
    public bool IsOnlyIgnoreUpdate { get; set; }
    /// <summary>Marks the version column that ExecuteCommandWithOptLock checks.</summary>
    public bool IsEnableUpdateVersionValidation { get; set; }
    /// <summary>An ISugarDataConverter type that writes and reads this column.</summary>
    public object SqlParameterDbType { get; set; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class SugarIndexAttribute : Attribute
{
    public SugarIndexAttribute(string indexName, string fieldName, OrderByType sortType, bool isUnique = false)
    {
        IndexName = indexName;
        FieldName = fieldName;
        SortType = sortType;
        IsUnique = isUnique;
    }
    public string IndexName { get; }
    public string FieldName { get; }
    public OrderByType SortType { get; }
    public bool IsUnique { get; }
}

/// <summary>
/// Navigation property: OneToOne/OneToMany name the foreign key column (Name) on the child,
/// ManyToMany names a mapping type with the parent (Name) and child (Name2) key columns.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class Navigate : Attribute
{
    private readonly NavigateType navigateType;
    private readonly string name;
    private readonly string name2;
    private readonly Type mappingType;

    public Navigate(NavigateType navigatType, string ifSingleMasterTableColumn_IfListChildTableColumn)
    {
        navigateType = navigatType;
        name = ifSingleMasterTableColumn_IfListChildTableColumn;
    }

    public Navigate(NavigateType navigatType, string ifSingleMasterTableColumn_IfListChildTableColumn, string ifSingleChildTableColumn_IfListMasterTableColumn)
        : this(navigatType, ifSingleMasterTableColumn_IfListChildTableColumn)
    {
        name2 = ifSingleChildTableColumn_IfListMasterTableColumn;
    }

    public Navigate(Type mappingTableType, string typeAId, string typeBId)
    {
        navigateType = NavigateType.ManyToMany;
        mappingType = mappingTableType;
        name = typeAId;
        name2 = typeBId;
    }

    public NavigateType GetNavigateType() => navigateType;
    public Type GetMappingType() => mappingType;
    public string GetName() => name;
    public string GetName2() => name2;
}
