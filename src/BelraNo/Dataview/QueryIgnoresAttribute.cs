/*
 * Class attribute naming the properties that queries leave out.
 */
namespace BelraNo.Dataview;

/// <summary>
/// 查询时忽略的字段（属性名）
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public class QueryIgnoresAttribute : Attribute
{
    public QueryIgnoresAttribute(params string[] fields)
    {
        // The array is kept as passed; with no arguments it is empty, not null.
        Fields = fields;
    }

    /// <summary>
    /// 忽略的属性名
    /// </summary>
    public string[] Fields { get; }
}
