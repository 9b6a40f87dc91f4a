namespace BelraNo.Database;

/// <summary>
/// 数据实体：主键与创建、修改的审计字段
/// </summary>
public interface IDataEntity
{
    /// <summary>
    /// 主键
    /// </summary>
    long Id { get; set; }

    /// <summary>
    /// 创建人
    /// </summary>
    long? Creator { get; set; }

    /// <summary>
    /// 修改人
    /// </summary>
    long? Modifier { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    DateTime? CreatedAt { get; set; }

    /// <summary>
    /// 修改时间
    /// </summary>
    DateTime? UpdatedAt { get; set; }
}
