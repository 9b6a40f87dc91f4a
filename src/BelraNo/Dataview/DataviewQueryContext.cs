namespace BelraNo.Dataview;
/// <summary>
/// 查询上下文
/// </summary>
public class DataviewQueryContext
{
    /// <summary>
    /// 要忽略的列名
    /// </summary>
    public string[] IgnoreColumns { get; set; } = Array.Empty<string>();
}
