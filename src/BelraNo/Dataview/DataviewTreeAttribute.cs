namespace BelraNo.Dataview;

/// <summary>
/// 树形 Dataview：全部列表按父 Id 组成树
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public class DataviewTreeAttribute : Attribute
{
    public DataviewTreeAttribute(string parentIdFieldName)
    {
        ParentIdFieldName = parentIdFieldName;
    }

    /// <summary>
    /// 父 Id 属性名
    /// </summary>
    public string ParentIdFieldName { get; }

    /// <summary>
    /// 子节点属性名（默认 Children）
    /// </summary>
    public string ChildrenFieldName { get; set; }

    /// <summary>
    /// 主键属性名（默认 Id）
    /// </summary>
    public string PrimarKeyFieldName { get; set; }
}
