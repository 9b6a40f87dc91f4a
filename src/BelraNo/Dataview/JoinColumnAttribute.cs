namespace BelraNo.Dataview;

/// <summary>
/// 连表字段：属性取自别名为 Alias 的连接表的 Name 字段
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class JoinColumnAttribute : Attribute
{
    public JoinColumnAttribute(string alias, string name)
    {
        Alias = alias;
        Name = name;
    }

    /// <summary>
    /// 连接表别名
    /// </summary>
    public string Alias { get; }

    /// <summary>
    /// 连接表的属性名
    /// </summary>
    public string Name { get; }
}
