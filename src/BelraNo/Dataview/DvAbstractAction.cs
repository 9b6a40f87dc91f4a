namespace BelraNo.Dataview;

/// <summary>
/// 生成的 Dataview 控制器上的附加接口：GetDynamicCode 给出该接口方法的 C# 源码
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public abstract class DvAbstractAction : Attribute
{
    protected DvAbstractAction(string actionName)
    {
        Route = actionName;
        MethodName = char.ToUpperInvariant(actionName[0]) + actionName[1..];
    }

    /// <summary>
    /// 请求方式特性名，如 HttpGet
    /// </summary>
    public virtual string RequestMethodName => "HttpGet";

    /// <summary>
    /// 接口路由
    /// </summary>
    public string Route { get; }

    /// <summary>
    /// 方法名
    /// </summary>
    public string MethodName { get; }

    /// <summary>
    /// 接口方法的 C# 源码
    /// </summary>
    public abstract string GetDynamicCode(Type dvType);
}
