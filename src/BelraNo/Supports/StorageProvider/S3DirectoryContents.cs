/*
 * Presents a given list of file entries as directory contents, enumerated in the list's own order.
 */
using Microsoft.Extensions.FileProviders;
using System.Collections;

namespace BelraNo.Supports.StorageProvider
{
    /// <summary>
    /// 目录
    /// </summary>
    public class S3DirectoryContents : IDirectoryContents
    {
        private List<IFileInfo> Entries;

        /// <summary>
        /// 目录
        /// </summary>
        /// <param name="list"></param>
        public S3DirectoryContents(List<IFileInfo> list)
        {
            Entries = list;
        }

        /// <summary>
        /// An empty list reports the directory as not existing, the same as an absent one.
        /// </summary>
        public bool Exists => Entries.Count > 0;

        public IEnumerator<IFileInfo> GetEnumerator() => Entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
