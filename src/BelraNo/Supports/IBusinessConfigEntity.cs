namespace BelraNo.Supports;

/// <summary>
/// 业务配置实体的标记
/// </summary>
public interface IBusinessConfigEntity
{
}
