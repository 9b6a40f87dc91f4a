using BelraNo.ConfigurableOptions;

namespace BelraNo.Dataview.Options;

/// <summary>
/// Dataview 配置（配置节 "DataviewSettings"）
/// </summary>
public class DataviewSettingsOptions : IConfigurableOptions
{
    /// <summary>
    /// 保存接口更新时启用版本号校验（乐观锁）
    /// </summary>
    public bool SaveApiIsEnableUpdateVersionValidation { get; set; }
}
