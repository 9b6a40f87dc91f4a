namespace BelraNo.Supports;

/// <summary>
/// 文件保存结果
/// </summary>
public class StorageResult
{
    /// <summary>
    /// 保存路径（本地为物理路径，S3 为对象键）
    /// </summary>
    public string SavePath { get; set; }

    /// <summary>
    /// 相对保存根目录的路径
    /// </summary>
    public string RelativePath { get; set; }

    /// <summary>
    /// 访问路径
    /// </summary>
    public string AccessPath { get; set; }

    /// <summary>
    /// 文件名
    /// </summary>
    public string FileName { get; set; }
}
