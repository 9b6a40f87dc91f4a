using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Microsoft.Extensions.FileProviders;

namespace BelraNo.Supports;

/// <summary>
/// S3 对象存储操作
/// </summary>
public class S3StorageSupport
{
    private readonly AmazonS3Client Client;

    private readonly string BucketName;

    private bool BucketChecked;

    /// <summary>
    /// 实例化S3操作对象
    /// </summary>
    /// <param name="config">S3 客户端配置</param>
    /// <param name="bucketName">存储桶名称</param>
    /// <param name="accessKey">访问密钥 ID</param>
    /// <param name="secretKey">访问密钥</param>
    public S3StorageSupport(AmazonS3Config config, string bucketName, string accessKey, string secretKey)
    {
        // Path-style addressing keeps the bucket in the path, so an endpoint given by IP address
        // works; requests to a custom endpoint are signed for us-east-1 unless a region is set.
        config.ForcePathStyle = true;
        config.AuthenticationRegion ??= "us-east-1";
        Client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), config);
        BucketName = bucketName;
    }

    /// <summary>
    /// 保存文件
    /// </summary>
    /// <param name="stream">文件流</param>
    /// <param name="filePath">保存路径</param>
    /// <returns>保存的对象键</returns>
    public async Task<string> Save(Stream stream, string filePath)
    {
        // The bucket is created on the first save if it is missing.
        if (!BucketChecked)
        {
            if (!await AmazonS3Util.DoesS3BucketExistV2Async(Client, BucketName))
            {
                await Client.PutBucketAsync(BucketName);
            }

            BucketChecked = true;
        }

        var key = ToKey(filePath);
        await Client.PutObjectAsync(new PutObjectRequest { BucketName = BucketName, Key = key, InputStream = stream, AutoCloseStream = false });
        return key;
    }

    /// <summary>
    /// 删除文件
    /// </summary>
    /// <param name="filePath">对象路径</param>
    /// <returns></returns>
    public async Task<bool> Remove(string filePath)
    {
        // S3 answers a delete of a missing key with success too.
        var response = await Client.DeleteObjectAsync(BucketName, ToKey(filePath));
        return (int)response.HttpStatusCode < 300;
    }

    /// <summary>
    /// 获取指定前缀下的对象列表
    /// </summary>
    /// <param name="dirPath">目录路径（对象键前缀）</param>
    /// <param name="continuationToken">上一页返回的 ContinuationToken</param>
    /// <returns></returns>
    public ListObjectsV2Response GetList(string dirPath, string continuationToken = null)
    {
        var response = Client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = BucketName, Prefix = ToKey(dirPath), ContinuationToken = continuationToken })
            .GetAwaiter().GetResult();
        // AWSSDK.S3 4 leaves the list null when nothing matches.
        response.S3Objects ??= [];
        return response;
    }

    /// <summary>
    /// 获取单个文件信息
    /// </summary>
    /// <param name="filePath">对象路径</param>
    /// <returns></returns>
    public IFileInfo GetFileInfo(string filePath)
    {
        return new S3FileInfo(Client, BucketName, ToKey(filePath));
    }

    /// <summary>
    /// Keys are kept without a leading slash, so "/uploads/a.png" and "uploads/a.png" name the same
    /// object.
    /// </summary>
    private static string ToKey(string filePath) => filePath.TrimStart('/');

    /// <summary>
    /// S3 对象的文件信息
    /// </summary>
    private class S3FileInfo : IFileInfo
    {
        private readonly IAmazonS3 Client;

        private readonly string BucketName;

        private readonly string Key;

        public S3FileInfo(IAmazonS3 client, string bucketName, string key)
        {
            Client = client;
            BucketName = bucketName;
            Key = key;
            Name = Path.GetFileName(key);
            Length = -1;
            try
            {
                var metadata = client.GetObjectMetadataAsync(bucketName, key).GetAwaiter().GetResult();
                Length = metadata.ContentLength;
                LastModified = metadata.LastModified ?? default;
                Exists = true;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // A missing object gives a file info that does not exist, as PhysicalFileProvider does.
            }
        }

        public bool Exists { get; }

        public long Length { get; }

        public string PhysicalPath => null;

        public string Name { get; }

        public DateTimeOffset LastModified { get; }

        public bool IsDirectory => false;

        public Stream CreateReadStream()
        {
            using var response = Client.GetObjectAsync(BucketName, Key).GetAwaiter().GetResult();
            var stream = new MemoryStream();
            response.ResponseStream.CopyTo(stream);
            stream.Position = 0;
            return stream;
        }
    }
}
