using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.JavaScript;
using System.Text;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using BelraNo.FriendlyException;
using BelraNo.Logging;
using BelraNo.Supports.StorageProvider;

namespace BelraNo.Supports;

/// <summary>
/// 存储提供者
/// </summary>
public abstract class AbsStorageProvider : IStorageProvider, IFileProvider
{
    /// <summary>
    /// 保存文件
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="fileName"></param>
    /// <returns>附件相对根目录保存路径</returns>
    public abstract Task<StorageResult> Save(Stream stream, string fileName);

    /// <summary>
    /// 删除文件
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public abstract Task<bool> Remove(string filePath);

    /// <summary>
    /// 获取指定目录下的所有文件
    /// </summary>
    /// <param name="dirPath">相对保存目录路径</param>
    /// <returns></returns>
    public abstract IDirectoryContents GetDirectoryContents(string dirPath);

    /// <summary>
    /// 获取单个文件信息
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public abstract IFileInfo GetFileInfo(string filePath);

    /// <summary>
    /// 监视指定文件
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public abstract IChangeToken Watch(string filter);

    /// <summary>
    /// Derived providers read their settings through Options; S3StorageProvider reads it in its own
    /// constructor right after this runs.
    /// </summary>
    protected AbsStorageProvider(IOptions<StorageSettingsOptions> options)
    {
        Options = options;
    }

    /// <summary>
    /// 存储配置选项
    /// </summary>
    protected IOptions<StorageSettingsOptions> Options { get; set; }

    /// <summary>
    /// 判断文件扩展名是否支持
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    public bool IsAllowedExtension(IFormFile file)
    {
        // Only the file name decides the result; the opened stream is passed along but the
        // overload below never reads it.
        return this.IsAllowedExtension(file.OpenReadStream(), file.FileName);
    }
    
    /// <summary>
    /// 是否允许上传大小范围内的文件
    /// </summary>
    /// <param name="fileSize">文件大小</param>
    /// <returns></returns>
    public bool IsAllowedSize(long fileSize)
    {
        // The check is strictly less than, so with MaxSize 1024 a 1024-byte file is rejected and a
        // 1023-byte file passes.
        return this.Options.Value.MaxSize > fileSize;
    }

    /// <summary>
    /// 判断文件扩展名是否支持
    /// </summary>
    /// <param name="stream">文件流</param>
    /// <param name="fileName">文件名</param>
    /// <returns></returns>
    public bool IsAllowedExtension(Stream stream, string fileName)
    {
        // Takes the text after the last dot, lower-cased, and looks for it among AllowSuffix,
        // e.g. "a.Tar.GZ" gives "gz". A name with no dot compares the whole name.
        return this.Options.Value.AllowSuffix
            .Contains(fileName.Substring(fileName.LastIndexOf(".", StringComparison.Ordinal) + 1).ToLower());
    }
    
    /// <summary>
    /// 文件安全校验
    /// </summary>
    /// <param name="stream">文件流</param>
    /// <returns></returns>
    public async Task<bool> Validate(Stream stream)
    {
        // The file signature (first two bytes, e.g. "13780" for PNG) is matched against FileTypes.
        // The stream must be seekable; GetFileTypeMetaData rewinds it, so the caller can save the
        // whole file after validation.
        var fileSignCode = this.GetFileTypeMetaData(stream);
        if (this.Options.Value.FileTypes.Contains(fileSignCode))
        {
            return true;
        }
        else
        {
            Log.Warning($"文件签名:{fileSignCode} 未找到映射信息！");
            return false;
        }
    }

    /// <summary>
    /// 文件头是否为配置允许的文件类型
    /// </summary>
    /// <param name="stream">文件流</param>
    /// <returns></returns>
    public bool IsAllowedExtension(Stream stream)
    {
        return this.IsAllowedExtension(stream, this.Options.Value.FileTypes);
    }

    /// <summary>
    /// 文件头是否为指定的文件类型
    /// </summary>
    /// <param name="stream">文件流</param>
    /// <param name="fileTypes">文件头编码，同 FileTypes</param>
    /// <returns></returns>
    public bool IsAllowedExtension(Stream stream, string[] fileTypes)
    {
        return fileTypes.Contains(this.GetFileTypeMetaData(stream));
    }

    /// <summary>
    /// 获取文件头编码：前两个字节的十进制值相连，如 PNG 为 "13780"
    /// </summary>
    /// <param name="stream">文件流</param>
    /// <returns></returns>
    public string GetFileTypeMetaData(Stream stream)
    {
        var bytes = new byte[2];
        stream.ReadAtLeast(bytes, bytes.Length, false);
        // Rewound like Validate, so the caller can still save the whole file.
        stream.Position = 0;
        return $"{bytes[0]}{bytes[1]}";
    }
    
    /// <summary>
    /// 获取附件保存根目录
    /// </summary>
    public string GetSaveRootPath()
    {
        // The root is wrapped in slashes so that prefix checks against it match whole folder
        // names.
        return $"/{this.Options.Value.SaveRootPath}/".ToWebAccessPath();
    }

    /// <summary>
    /// 获取附件相对保存根目录的路径
    /// </summary>
    /// <param name="path"></param>
    public string GetRelativeSaveRootPath(string path)
    {
        var saveRootPath = this.GetSaveRootPath();
        var relativePath = $"/{path}".ToWebAccessPath();
        // The prefix match ignores case; paths outside the save root are returned unchanged.
        return relativePath.StartsWith(saveRootPath, true, null)
            ? relativePath[saveRootPath.Length..]
            : relativePath;
    }

    /// <summary>
    /// 获取指定相对保存目录打包下载的数据
    /// </summary>
    /// <param name="dirPath">相对保存目录路径</param>
    /// <returns></returns>
    public byte[] GetDirectoryZipBytes(string dirPath)
    {
        var directoryContents = this.GetDirectoryContents(dirPath);
        byte[] zipBytes = null;
        using (var outStream = new MemoryStream())
        {
            using (var zip = new ZipArchive(outStream, ZipArchiveMode.Create, true))
            {
                // Only top-level files are packed; subfolders are skipped and entries use bare
                // file names.
                directoryContents.ToList().ForEach(fileInfo =>
                {
                    if (!fileInfo.IsDirectory)
                    {
                        // 创建 Zip 文件条目
                        var zipEntry = zip.CreateEntry(fileInfo.Name);
                        using (var entryStream = zipEntry.Open())
                        using (var readStream = fileInfo.CreateReadStream())
                        {
                            // 将文件内容复制到 Zip 文件条目
                            readStream.CopyTo(entryStream);
                        }
                    }
                });

                // Calls the archive's non-public WriteFile so that the entries and central
                // directory reach outStream while the archive is still open.
                foreach (var method in zip.GetType().GetRuntimeMethods())
                {
                    if (method.Name == "WriteFile")
                    {
                        method.Invoke(zip, []);
                    }
                }

                var length = (int)outStream.Position;
                zipBytes = new byte[outStream.Length];
                // Copies the whole buffer, then restores the position so that later writes by the
                // archive continue at the end.
                outStream.Position = 0;
                var offset = outStream.Read(zipBytes, 0, zipBytes.Length);
                outStream.Position = length;
            }
        }

        return zipBytes;
    }
    
    /// <summary>
    /// 获取指定文件批量打包下载的数据
    /// </summary>
    /// <param name="filePaths">相对保存目录路径</param>
    /// <returns></returns>
    public byte[] GetBatchZipBytes(List<string> filePaths)
    {
        byte[] zipBytes = null;
        using (var outStream = new MemoryStream())
        {
            using (var zip = new ZipArchive(outStream, ZipArchiveMode.Create, true))
            {
                // Entries use only the file name, so two paths ending in the same name produce two
                // entries with that one name.
                filePaths.ForEach(filePath =>
                {
                    var fileInfo = this.GetFileInfo(filePath);
                    // 创建 Zip 文件条目
                    var zipEntry = zip.CreateEntry(fileInfo.Name);
                    using (var entryStream = zipEntry.Open())
                    using (var readStream = fileInfo.CreateReadStream())
                    {
                        // 将文件内容复制到 Zip 文件条目
                        readStream.CopyTo(entryStream);
                    }
                });

                foreach (var method in zip.GetType().GetRuntimeMethods())
                {
                    if (method.Name == "WriteFile")
                    {
                        method.Invoke(zip, []);
                    }
                }
                

                var length = (int)outStream.Position;
                zipBytes = new byte[outStream.Length];
                outStream.Position = 0;
                var offset = outStream.Read(zipBytes, 0, zipBytes.Length);
                outStream.Position = length;
            }
        }

        return zipBytes;
    }
}
