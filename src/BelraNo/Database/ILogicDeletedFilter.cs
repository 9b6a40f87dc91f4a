namespace BelraNo.Database;

/// <summary>
/// 逻辑删除：删除只把 IsDelete 置为 1，查询过滤掉已删除的行
/// </summary>
public interface ILogicDeletedFilter
{
    /// <summary>
    /// 是否已删除（0 否，1 是）
    /// </summary>
    int IsDelete { get; set; }
}
