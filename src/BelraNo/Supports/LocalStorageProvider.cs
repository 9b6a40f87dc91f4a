/*
 * Stores uploaded files on local disk under a root directory and serves reads and change
 * notifications through a PhysicalFileProvider rooted at the same directory. The constructor
 * resolves and creates the root before it builds the provider. Save writes each stream into a
 * dated subfolder and returns its disk, relative and web paths. Remove deletes whatever path it is
 * given, and Dispose releases the provider.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using BelraNo.Supports.StorageProvider;

namespace BelraNo.Supports
{
    public class LocalStorageProvider : AbsStorageProvider, IDisposable
    {
        private readonly PhysicalFileProvider FileProvider;

        private string SaveRootDir { get; set; }

        public LocalStorageProvider(IOptions<StorageSettingsOptions> options, IWebHostEnvironment env) : base(options)
        {
            // The root is resolved against the process working directory, and an absolute
            // SaveRootPath replaces it entirely, as Path.Combine does.
            SaveRootDir = System.IO.Path.Combine(Directory.GetCurrentDirectory(), string.IsNullOrEmpty(options.Value.SaveRootPath) ? "uploads" : options.Value.SaveRootPath);

            if (!Directory.Exists(SaveRootDir)) Directory.CreateDirectory(SaveRootDir);
            // PhysicalFileProvider needs an existing root, which is why the directory is created
            // first.
            FileProvider = new PhysicalFileProvider(SaveRootDir);
        }

        /// <summary>
        /// 保存上传文件
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public async override Task<StorageResult> Save(Stream stream, string fileName)
        {
            // Invariant culture keeps the literal "/" separators, so each day becomes three nested
            // folders: year, month and day.
            string dirName = DateTime.Now.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);  //      2022/08/30
            string saveDirPath = (SaveRootDir + "/" + dirName).ToLocalFileSystemPath();
            string saveFilePath = (saveDirPath + "/" + fileName).ToLocalFileSystemPath();
            // The trailing separator stops the prefix check from matching a sibling folder such as
            // "30x".
            string fullDirPath = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(saveDirPath)) + System.IO.Path.DirectorySeparatorChar;
            string fullFilePath = System.IO.Path.GetFullPath(saveFilePath);
            // This rejects an empty name, a name that climbs out of the dated folder (for example
            // "../a.txt") and a name that resolves to the folder itself.
            if (string.IsNullOrEmpty(fileName) || !fullFilePath.StartsWith(fullDirPath, StringComparison.Ordinal) || fullFilePath.Length == fullDirPath.Length)
            {
                throw new ArgumentException("Invalid file name.", nameof(fileName));
            }
            // The folder is created only after validation, so a rejected name leaves nothing on
            // disk.
            if (!Directory.Exists(saveDirPath)) Directory.CreateDirectory(saveDirPath);

            // FileMode.Create overwrites any file saved earlier that day under the same name.
            await using (FileStream fs = new FileStream(saveFilePath, FileMode.Create))
            {
                await stream.CopyToAsync(fs);
            }

            return new StorageResult { SavePath = saveFilePath, RelativePath = ("/" + dirName + "/" + fileName).ToLocalFileSystemPath(), AccessPath = $"{Options.Value.AccessRootPath}/{dirName}/{fileName}".ToWebAccessPath(), FileName = fileName };
        }

        /// <summary>
        /// 异步删除文件
        /// </summary>
        /// <param name="filePath">文件地址</param>
        /// <returns></returns>
        public async override Task<bool> Remove(string filePath)
        {
            // The path is used as given, not resolved against the root, and the result is true
            // whenever File.Delete does not throw.
            await Task.Run(() => File.Delete(filePath));
            return true;
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            FileProvider?.Dispose();
        }

        /// <summary>
        /// 获取目录信息
        /// </summary>
        /// <param name="dirPath">相对目录地址</param>
        /// <returns></returns>
        public override IDirectoryContents GetDirectoryContents(string dirPath)
        {
            // The path is relative to the save root.
            return FileProvider.GetDirectoryContents(dirPath);
        }

        /// <summary>
        /// 获取文件信息
        /// </summary>
        /// <param name="filePath">相对文件地址</param> <returns></returns>
        public override IFileInfo GetFileInfo(string filePath)
        {
            return FileProvider.GetFileInfo(filePath);
        }

        /// <summary>
        /// 监听文件
        /// </summary>
        /// <param name="filter">文件过滤</param>
        /// <returns></returns>
        public override IChangeToken Watch(string filter)
        {
            return FileProvider.Watch(filter);
        }
    }
}
