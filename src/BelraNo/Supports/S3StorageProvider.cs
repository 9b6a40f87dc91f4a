/*
 * Stores files in one S3 bucket through an S3StorageSupport built once in the constructor from the
 * S3 settings. Save reduces the incoming name to its last path segment and files it under
 * SaveRootPath in a folder per calendar day. GetDirectoryContents and GetFileInfo take a path
 * either already under the save root or relative to it, and prefix the root when it is missing. S3
 * errors from listing come back as friendly exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using BelraNo.FriendlyException;
using BelraNo.Supports.StorageProvider;

namespace BelraNo.Supports;

/// <summary>
/// S3 对象存储提供者
/// </summary>
public class S3StorageProvider : AbsStorageProvider
{
    private S3StorageSupport S3Storage;

    /// <summary>
    /// 实例化S3对象
    /// </summary>
    /// <param name="options">存储配置选项</param>
    public S3StorageProvider(IOptions<StorageSettingsOptions> options) : base(options)
    {
        // Without S3Options the constructor throws, so this provider cannot be created at all.
        if (options.Value.S3Options != null)
        {
            this.S3Storage = new S3StorageSupport(new AmazonS3Config()
                {
                    ServiceURL = options.Value.S3Options.ServiceURL,
                    UseHttp = options.Value.S3Options.UseHttp,
                },
                this.Options.Value.S3Options.BucketName, this.Options.Value.S3Options.AccessKey,
                this.Options.Value.S3Options.SecretKey);
        }
        else
        {
            throw BelraNo.FriendlyException.Oops.Bah("s3配置不存在！");
        }
    }

    /// <summary>
    /// 保存文件
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="stream"></param>
    /// <returns></returns>
    public override async Task<StorageResult> Save(Stream stream, string fileName)
    {
        fileName = GetPlainFileName(fileName);
        // Invariant culture keeps the separators as "/" and the digits Western, so the folder is
        // year/month/day with two-digit month and day.
        var dirName = DateTime.Now.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
        var saveDirPath = $"{Options.Value.SaveRootPath}/{dirName}".ToWebAccessPath();
        var saveFilePath = $"{saveDirPath}/{fileName}".ToWebAccessPath();
        // SavePath is whatever the support layer reports. RelativePath leaves out SaveRootPath,
        // while AccessPath puts AccessRootPath in front of the same date folder and name.
        var result = await this.S3Storage.Save(stream, saveFilePath);
        return new StorageResult()
        {
            SavePath = result,
            RelativePath = $"/{dirName}/{fileName}".ToWebAccessPath(),
            AccessPath = $"{Options.Value.AccessRootPath}/{dirName}/{fileName}".ToWebAccessPath(),
            FileName = fileName
        };
    }

    /// <summary>
    /// 去除文件名中的目录部分
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    private static string GetPlainFileName(string fileName)
    {
        // Backslashes become "/" first, so Path.GetFileName drops Windows-style folders on any OS:
        // "a\\b\\c.png" gives "c.png". A null name is treated as empty.
        var name = Path.GetFileName((fileName ?? string.Empty).Replace('\\', '/'));
        // Empty results such as from "dir/", along with "." and "..", are rejected so the key
        // cannot be blank or point at a folder.
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
        {
            throw BelraNo.FriendlyException.Oops.Bah("文件名无效！");
        }

        return name;
    }

    /// <summary>
    /// 删除文件
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public override async Task<bool> Remove(string filePath)
    {
        return await this.S3Storage.Remove(filePath);
    }


    /// <summary>
    /// 获取指定相对保存目录下的所有文件
    /// </summary>
    /// <param name="dirPath">相对保存目录路径</param>
    /// <returns></returns>
    public override IDirectoryContents GetDirectoryContents(string dirPath)
    {
        try
        {
            var fileInfos = new List<IFileInfo>();
            ListObjectsV2Response response = null;
            do
            {
                var saveRootPath = this.GetSaveRootPath();
                // The root prefix test ignores case. A relative path gets the root in front and a
                // trailing "/", so only keys inside that folder are listed.
                var filePath = dirPath.StartsWith(saveRootPath, true, null)
                    ? dirPath
                    : $"{saveRootPath}{dirPath}/".ToWebAccessPath();
                // 获取保存目录下的所有文件
                response = this.S3Storage.GetList(filePath, response?.ContinuationToken);
                foreach (var obj in response.S3Objects)
                {
                    // A key equal to dirPath as given is skipped, which drops the folder's own
                    // marker object when the caller passed the full key.
                    if (obj.Key != dirPath)
                    {
                        // Keys made only of slashes, such as "/" or "//", are skipped.
                        if (obj.Key.Split("/").ToList().Any(item => !string.IsNullOrEmpty(item)))
                        {
                            fileInfos.Add(this.S3Storage.GetFileInfo(obj.Key));
                        }
                    }
                }

                // 更新 ContinuationToken
                response.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);
            return new S3DirectoryContents(fileInfos);
        }
        catch (AmazonS3Exception e)
        {
            // S3 errors and any other failure are both rethrown as friendly exceptions carrying
            // only the message.
            throw BelraNo.FriendlyException.Oops.Bah(e.Message);
        }
        catch (Exception e)
        {
            throw BelraNo.FriendlyException.Oops.Bah(e.Message);
        }
    }

    /// <summary>
    /// 获取单个文件信息
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public override IFileInfo GetFileInfo(string filePath)
    {
        var saveRootPath = this.GetSaveRootPath();
        // Same root rule as listing, but with no trailing "/" because this names one object.
        var fileOriginPath = filePath.StartsWith(saveRootPath, true, null)
            ? filePath
            : $"{saveRootPath}{filePath}".ToWebAccessPath();
        return this.S3Storage.GetFileInfo(fileOriginPath);
    }

    /// <summary>
    /// 监视指定文件
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public override IChangeToken Watch(string filter)
    {
        throw new NotImplementedException("【Watch】方法无法调用");
    }
}
