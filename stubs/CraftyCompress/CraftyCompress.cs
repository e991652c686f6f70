// Stand-in for the CraftyCompress zip library: only the members Launchie calls, handing the work on to System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CraftyCompress
{
    /// <summary>
    /// An archive opened by ArchiveFactory.
    /// </summary>
    public interface IArchive : IDisposable
    {
    }
}

namespace CraftyCompress.Archive
{
    using CraftyCompress.Archive.Zip;

    public static class ArchiveFactory
    {
        /// <summary>
        /// Opens the zip archive at path for reading.
        /// </summary>
        public static IArchive Open(string path)
        {
            return new ZipArchive(ZipFile.OpenRead(path));
        }
    }
}

namespace CraftyCompress.Archive.Zip
{
    public class ZipArchive : IArchive
    {
        private System.IO.Compression.ZipArchive archive;

        public ZipArchive(System.IO.Compression.ZipArchive archive)
        {
            this.archive = archive;
        }

        public IEnumerable<ZipArchiveEntry> Entries
        {
            get
            {
                foreach (System.IO.Compression.ZipArchiveEntry entry in this.archive.Entries)
                {
                    yield return new ZipArchiveEntry(entry);
                }
            }
        }

        public void Dispose()
        {
            this.archive.Dispose();
        }
    }

    public class ZipArchiveEntry
    {
        private System.IO.Compression.ZipArchiveEntry entry;

        public ZipArchiveEntry(System.IO.Compression.ZipArchiveEntry entry)
        {
            this.entry = entry;
        }

        // A folder entry's name ends in '/'.
        public bool IsDirectory
        {
            get
            {
                return this.entry.FullName.EndsWith("/");
            }
        }

        public string FilePath
        {
            get
            {
                return this.entry.FullName;
            }
        }

        public long Size
        {
            get
            {
                return this.entry.Length;
            }
        }

        public Stream OpenEntryStream()
        {
            return this.entry.Open();
        }
    }
}
