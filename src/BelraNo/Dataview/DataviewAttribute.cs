using System;

namespace BelraNo.Dataview;

/// <summary>
/// Not inherited: a derived entity needs its own Dataview for its alias to be found.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class DataviewAttribute : Attribute
{
    /// <summary>
    /// 标题
    /// </summary>
    public required string Title { get; set; }

    /// <summary>
    /// 表别名
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// 创建分栏视图控制器
    /// </summary>
    public bool CreateApiController { get; set; } = true;

    /// <summary>
    /// 去重
    /// </summary>
    public bool Distinct { get; set; } = false;
}
