using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// Access to the entries of a zip archive such as an .rta file.
    /// </summary>
    internal static class ZipFileHelper
    {
        /// <summary>
        /// Creates a new, unique folder under the temporary path.
        /// </summary>
        /// <returns>The path of the folder.</returns>
        internal static string CreateTmpDir()
        {
            // The random name keeps concurrent callers apart. Nothing here deletes the folder, so
            // the caller owns its cleanup.
            string tmpDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tmpDir);
            return tmpDir;
        }

        /// <summary>
        /// Gets a stream of an archive entry that stays readable after the archive is closed.
        /// </summary>
        /// <param name="zipFile">The archive.</param>
        /// <param name="entryName">The entry, with '/' or '\' as separator.</param>
        /// <returns>The content of the entry.</returns>
        internal static Stream GetStreamFromZipEntry(string zipFile, string entryName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            using (Stream entryStream = GetEntry(archive, entryName).Open())
            {
                // The entry is copied into memory because its stream closes together with the
                // archive. The whole entry is held in memory.
                var content = new MemoryStream();
                entryStream.CopyTo(content);
                // Rewound so the caller reads from the start.
                content.Position = 0;
                return content;
            }
        }

        /// <summary>
        /// Gets the last write time of an archive entry.
        /// </summary>
        /// <param name="zipFile">The archive.</param>
        /// <param name="entryName">The entry, with '/' or '\' as separator.</param>
        /// <returns>The last write time.</returns>
        internal static DateTime GetDateTime(string zipFile, string entryName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                // Only the clock time of the DateTimeOffset is returned; the offset is dropped.
                return GetEntry(archive, entryName).LastWriteTime.DateTime;
            }
        }

        /// <summary>
        /// Extracts an archive entry to <paramref name="dir"/>/<paramref name="entryName"/>.
        /// </summary>
        /// <param name="zipFile">The archive.</param>
        /// <param name="entryName">The entry, with '/' or '\' as separator.</param>
        /// <param name="dir">The folder to extract to.</param>
        internal static void ExtractZipEntryToDir(string zipFile, string entryName, string dir)
        {
            string fileName = Path.Combine(dir, entryName);
            // Creates nested folders for entry names with separators, e.g. 'cfg/a.xml' needs
            // dir/cfg. An existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                GetEntry(archive, entryName).ExtractToFile(fileName, true);
            }
        }

        private static ZipArchiveEntry GetEntry(ZipArchive archive, string entryName)
        {
            // Both sides are normalized, so 'cfg\a.xml' matches an entry stored as 'cfg/a.xml'.
            // Matching stays case sensitive, and the first of duplicate entries wins.
            string name = entryName.Replace('\\', '/');
            ZipArchiveEntry entry = archive.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/') == name);
            if (entry == null)
            {
                throw new FileNotFoundException("No entry '" + entryName + "' in the archive.", entryName);
            }

            return entry;
        }
    }
}
