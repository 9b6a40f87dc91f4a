namespace BelraNo;

/// <summary>
/// 应用模块名称：生成的 Dataview 控制器路由于 api/{Name}/ 之下
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class AppModuleNameAttribute : Attribute
{
    public AppModuleNameAttribute(string name)
    {
        Name = name;
    }

    /// <summary>
    /// 模块名称
    /// </summary>
    public string Name { get; }
}
