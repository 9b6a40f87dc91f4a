/*
 * Two attributes with the same shape mark navigation properties to save, or delete, along with
 * their entity; each goes on the property itself or, repeated as needed, on the class with one
 * property name per use.
 */
namespace BelraNo.Dataview;

/// <summary>
/// 级联保存导航属性：标在属性上，或标在类上并以 Name 指明属性
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class CascadeSaveAttribute : Attribute
{
    /// <summary>
    /// Used on the property itself, so Name stays null.
    /// </summary>
    public CascadeSaveAttribute() { }

    public CascadeSaveAttribute(string name)
    {
        Name = name;
    }

    /// <summary>
    /// 导航属性名（标在类上时）
    /// </summary>
    public string Name { get; }
}

/// <summary>
/// 级联删除导航属性：标在属性上，或标在类上并以 Name 指明属性
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class CascadeDeleteAttribute : Attribute
{
    public CascadeDeleteAttribute() { }

    public CascadeDeleteAttribute(string name)
    {
        Name = name;
    }

    /// <summary>
    /// 导航属性名（标在类上时）
    /// </summary>
    public string Name { get; }
}
