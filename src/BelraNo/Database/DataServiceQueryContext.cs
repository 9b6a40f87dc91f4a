using BelraNo.Dataview;

namespace BelraNo.Database;

/// <summary>
/// 数据服务查询上下文：条件、排序、分页，查询后带回总记录数
/// </summary>
public class DataServiceQueryContext
{
    /// <summary>
    /// 查询条件
    /// </summary>
    public QueryConditionGroup? Condition { get; set; }

    /// <summary>
    /// 排序条件
    /// </summary>
    public OrderByCondition? OrderBy { get; set; }

    /// <summary>
    /// 页码（1 开始）
    /// </summary>
    public int PageNo { get; set; } = 1;

    /// <summary>
    /// 每页记录条数
    /// </summary>
    public int PageRecCount { get; set; } = 10;

    /// <summary>
    /// 总记录数（查询后填入）
    /// </summary>
    public int TotalRecCount { get; set; }
}
