using System.IO;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins {

    /// <summary>
    /// A file of an .rta archive ([File] entry of its info.application) that is loaded beside an application image.
    /// </summary>
    internal class RtaAdditionalFile {
        private readonly uint? applicationIndex;
        private readonly string name;
        private readonly string path;
        private readonly string type;
        private readonly string description;

        private string rtaFile;
        private string tmpDir;

        /// <summary>
        /// SetFileInfo must be called before GetFile. Until then the archive and the temporary
        /// folder are null.
        /// </summary>
        internal RtaAdditionalFile(uint? applicationIndex, string name, string path, string type, string description) {
            this.applicationIndex = applicationIndex;
            this.name = name;
            this.path = path;
            this.type = type;
            this.description = description;
        }

        internal void SetFileInfo(string rtaFile, string tmpDir) {
            this.rtaFile = rtaFile;
            this.tmpDir = tmpDir;
        }

        /// <summary>
        /// The index of the application image the file belongs to; null for a file of all images.
        /// </summary>
        internal uint? ApplicationIndex { get { return this.applicationIndex; } }
        internal string Name { get { return this.name; } }
        internal string Description { get { return this.description; } }
        internal string FileType { get { return this.type; } }

        /// <summary>
        /// Extracts the file to the temporary folder.
        /// </summary>
        /// <returns>The path of the extracted file.</returns>
        internal string GetFile() {
            // The entry path inside the archive is reused below the temporary folder, so the
            // extracted file lands at fileName.
            string archivePath = Path.Combine(this.path, this.name);
            string fileName = Path.Combine(this.tmpDir, archivePath);
            // This is checked before extracting, so a path with ".." or a rooted path is rejected
            // before anything is written.
            if (!RtaApplicationBinary.IsInsideDirectory(this.tmpDir, fileName)) {
                throw new BuildResultAccessException("Additional file path is outside of the temporary directory.");
            }
            // A file that is already extracted is reused and not read from the archive again.
            if (!File.Exists(fileName)) {
                ZipFileHelper.ExtractZipEntryToDir(this.rtaFile, archivePath, this.tmpDir);
            }

            return fileName;
        }
    }
}
