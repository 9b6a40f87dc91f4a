namespace BelraNo.Supports.StorageProvider;

/// <summary>
/// S3 存储选项
/// </summary>
public class StorageS3Options
{
    /// <summary>
    /// 服务地址
    /// </summary>
    public string ServiceURL { get; set; }

    /// <summary>
    /// 是否使用 http
    /// </summary>
    public bool UseHttp { get; set; }

    /// <summary>
    /// 存储桶名称
    /// </summary>
    public string BucketName { get; set; }

    /// <summary>
    /// 访问密钥 ID
    /// </summary>
    public string AccessKey { get; set; }

    /// <summary>
    /// 访问密钥
    /// </summary>
    public string SecretKey { get; set; }
}
