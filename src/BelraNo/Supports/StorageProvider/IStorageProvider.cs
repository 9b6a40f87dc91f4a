using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using System.ComponentModel.DataAnnotations;
namespace BelraNo.Supports.StorageProvider;
/// <summary>
/// 存储提供器接口
/// </summary>
public interface IStorageProvider : IFileProvider
{
    /// <summary>
    /// 是否为允许的文件类型
    /// </summary>
    /// <returns></returns>
    public bool IsAllowedExtension(IFormFile file);
    /// <summary>
    /// 是否为允许的文件类型
    /// </summary>
    /// <returns></returns>
    public bool IsAllowedExtension(Stream stream, string fileName);
    /// <summary>
    /// 是否为允许的文件类型
    /// </summary>
    /// <returns></returns>
    public bool IsAllowedExtension(Stream stream);
    /// <summary>
    /// 检查文件类型是否合法
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public bool IsAllowedExtension(Stream stream, string[] fileTypes);
    /// <summary>
    /// 获取文件类型
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public string GetFileTypeMetaData(Stream stream);

    /// <summary>
    /// 保存文件流
    /// </summary>
    /// <param name="stream">文件流</param>
    /// <param name="fileName">文件名称</param>
    /// <returns></returns>
    Task<StorageResult> Save(Stream stream, string fileName);

    /// <summary>
    /// 获取当前目录的Zip文件流
    /// </summary>
    /// <returns></returns>
    byte[] GetDirectoryZipBytes(string dirPath);

    /// <summary>
    /// 批量获取Zip文件
    /// </summary>
    /// <param name="filePaths"></param>
    /// <returns></returns>
    byte[] GetBatchZipBytes(List<string> filePaths);

    /// <summary>
    /// 获取存储的根目录的绝对路径
    /// </summary>
    /// <returns></returns>
    string GetSaveRootPath();

    /// <summary>
    /// 获取相对于存储目录的相对路径
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    string GetRelativeSaveRootPath(string path);
}
