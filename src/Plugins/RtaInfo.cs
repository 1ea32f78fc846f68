/*
 * Parses the application-info text inside an archive file into an IRtaInfo, which lists the
 * application binaries and the extra files to download. RtaInfo.Get reads the first line. A line
 * starting with the image-file key means the single-line format. A [Version] header leads to a
 * versioned reader for version 2 or 3, which keeps reading from the same StreamReader. ReadSection
 * and TryGetEntry are shared helpers: the first collects lines up to the next '[', and the second
 * returns the first value with a given key. ApplicationInfoBase holds binaries by index plus
 * per-application and global files, and readers fill it through its protected Add methods.
 * FiuConfigEntry parses one semicolon-separated configuration line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins {
    using torneTec.HostCoreServer.DownloadManagement.Messages;

    internal class FiuConfigEntry {
        internal bool ValidEntry { get; private set; }
        internal string Name { get; private set; }
        internal string PinName { get; private set; }
        internal EcuName NameType { get; private set; }
        internal FiuOptions LoadRejection { get; private set; }
        internal string FiuType { get; private set; }
        internal int[] FiuModuleChannel { get; private set; }
        internal EcuFaults FailureSimulationSettings { get; private set; }
        internal Dictionary<int, string> IocNetAddresses { get; private set; }

        // set after loading application binary to controller
        internal bool LoadRejectionMatchesWithTarget { get; set; }
        internal bool HasLoadRejectionChanges { get; set; }

        /// <summary>
        /// An empty entryLine also throws ArgumentNullException. A line with 2 to 6 fields leaves
        /// ValidEntry false and every other property unset. With 7 or more fields, positions 0 to 6
        /// are used and the rest are ignored: "a;b;c;d;e;f;g" gives Name "a", PinName "b", and so
        /// on.
        /// </summary>
        internal FiuConfigEntry(string entryLine, List<string> iocNetAddresses)
        {
            if(string.IsNullOrEmpty(entryLine))
            {
                throw new ArgumentNullException("entryLine");
            }

            if(iocNetAddresses == null)
            {
                throw new ArgumentNullException("iocNetAddresses");
            }

            // Fields are not quoted, so a semicolon inside a value splits that value.
            var entryParts = entryLine.Split(';');
            // Covers text without any semicolon, which splits into a single field.
            if(entryParts.Length <= 1)
            {
                this.ValidEntry = false;
                return;
            }

            if(entryParts.Length >= 7)
            {
                Name = entryParts[0];
                PinName = entryParts[1];
                // Field 2 is resolved against the supplied iocNetAddresses, not used as it stands.
                IocNetAddresses = FiuConfigAccess.GetModuleIocNetAddresses(entryParts[2], iocNetAddresses);
                FiuModuleChannel = FiuConfigAccess.GetModuleChannels(entryParts[3]);
                FiuType = entryParts[4];
                FailureSimulationSettings = FiuConfigAccess.GetConfiguredEcuFaults(entryParts[5]);
                LoadRejection = FiuConfigAccess.GetConfiguredLoadRejection(entryParts[6]);
                ValidEntry = true;
            }
        }
    }

    static class RtaInfo {
        /// <summary>
        /// A higher version in the [Version] section is reported as too new before any reader is
        /// chosen.
        /// </summary>
        internal const int SupportedVersion = 3;
        /// <summary>
        /// ReadSection stops when the next line starts with this character.
        /// </summary>
        internal const char ApplInfoSectionStart = '[';

        //======================================================
        //== EXAMPLE of the RTA application Info ===============
        //======================================================
        //[Application]
        //ApplicationImageFile=pc101\Application.rtap
        //[File]
        //Name=Application.dsbin
        //Path=
        //Type=
        //Description=
        //[Version]
        //Version=2
        //[Application]
        //ID=TheBestId123
        //ApplicationImageFile=pc101\Application.rtapl
        //[File]
        //Name=test1.dsb
        //Path=path1
        //Type=fct
        //Description=test in path1
        //[File]
        //Name=test2.dsb
        //Path=path2
        //Type=real
        //Description=
        //
        //======================================================

        //======================================================
        //== Section and property names of the RTA application Info ==
        //======================================================
        internal const string BinarySection = "[Application]";
        /// <summary>
        /// The section headers are compared with whole lines, so extra spaces stop a match.
        /// </summary>
        internal const string FileSection = "[File]";
        internal const string VersionSection = "[Version]";

        /// <summary>
        /// TryGetEntry matches these keys at the start of a line, with case, and trims the text
        /// after them.
        /// </summary>
        internal const string ApplicationNumberPrefix = "ApplicationNumber=";
        internal const string BinaryPrefix = "ApplicationImageFile=";
        internal const string FileNamePrefix = "Name=";
        internal const string FilePathPrefix = "Path=";
        internal const string FileTypePrefix = "Type=";
        internal const string FileDescriptionPrefix = "Description=";
        internal const string VersionPrefix = "Version=";
        internal const string IdPrefix = "ID=";

        /// <summary>
        /// Disposing the StreamReader at the end also closes applInfoStream, so any reader built
        /// here has to take everything it needs within its constructor.
        /// </summary>
        internal static IRtaInfo Get(Stream applInfoStream, string rtaFile, string tmpDir) {
            IRtaInfo applInfo = null;

            using (StreamReader streamReader = new StreamReader(applInfoStream)) {
                string line = streamReader.ReadLine();
                // An empty stream gives a null line, which falls through to the final else and
                // throws.
                if (line != null && line.StartsWith(BinaryPrefix)) {
                    applInfo = new ApplicationInfo1(rtaFile, tmpDir, line);
                }
                else if (line == VersionSection) {
                    // GetVersion consumes the lines of the version section, leaving the reader at
                    // the next '[' header for the versioned reader.
                    int version = RtaInfo.GetVersion(streamReader);
                    if (version > SupportedVersion) {
                        DownloadPlugin_SmartHiL.SubmitMessage(new RtaFileTooNew(rtaFile));
                        throw new BuildResultAccessException(".rta version not supported...");
                    }
                    switch (version) {
                        case 2:
                            applInfo = new ApplicationInfo2(rtaFile, tmpDir, streamReader);
                                break;

                        case 3:
                            applInfo = new ApplicationInfo3(rtaFile, tmpDir, streamReader);
                                break;
                        // Versions at or below 1, or any other version not handled above, end
                        // here.
                        default:
                            throw new NotSupportedException();
                    }
                }
                else {
                    throw new BuildResultAccessException("Unable to determine rta version information.");
                }
            }
            return applInfo;
        }
        
        /// <summary>
        /// "Version=2" gives the text "2" and then the number 2. A missing key or text that is not
        /// a number throws BuildResultAccessException.
        /// </summary>
        private static int GetVersion(StreamReader streamReader) {
            IList<string> lines = RtaInfo.ReadSection(streamReader);
            string sVersion;
            int version;
            if (RtaInfo.TryGetEntry(VersionPrefix, lines, out sVersion) && int.TryParse(sVersion, out version)) {
                return version;
            }
            else {
                throw new BuildResultAccessException("Error while reading .rta version information.");
            }
        }

        /// <summary>
        /// The caller must already have read the section's header line. Lines are collected, empty
        /// ones included, until a line begins with '[' or the stream ends; that next header line is
        /// left unread.
        /// </summary>
        internal static IList<string> ReadSection(StreamReader streamReader) {
            List<string> lines = new List<string>();
            while (!streamReader.EndOfStream) {
                int nextChar = streamReader.Peek();
                if (Convert.ToChar(nextChar) == ApplInfoSectionStart) {
                    break;
                }
                lines.Add(streamReader.ReadLine());
            }
            return lines;
        }

        /// <summary>
        /// The first matching line wins. A key with nothing after it, such as "Path=", returns true
        /// with an empty string, and " TheBestId123 " after "ID=" is trimmed to "TheBestId123".
        /// </summary>
        internal static bool TryGetEntry(string prefix, IList<string> lines, out string entry) {
            foreach (string s in lines) {
                if (s.StartsWith(prefix)) {
                    entry = s.Substring(prefix.Length).Trim();
                    return true;
                }
            }

            entry = null;
            return false;
        }
    }

    /// <summary>
    /// Stores binaries by their Index. Extra files are kept either per application index or
    /// globally, when a file has no ApplicationIndex.
    /// </summary>
    abstract class ApplicationInfoBase
        :
        IRtaInfo
    {
        #region Construction

        internal ApplicationInfoBase()
        {
            this.applBinaries = new Dictionary<uint, RtaApplicationBinary>();
            this.additionalFiles = new Dictionary<uint, List<RtaAdditionalFile>>();
            this.globalAdditionalFiles = new List<RtaAdditionalFile>();
        }

        #endregion

        #region IRtaInfo

        public int NumberOfApplications { get { return this.applBinaries.Count; } }

        /// <summary>
        /// Sorted by index each time it is enumerated, whatever order the binaries were added in.
        /// </summary>
        public IEnumerable<RtaApplicationBinary> ApplicationBinaries {
            get {
                return this.applBinaries.OrderBy(p => p.Key).Select(p => p.Value);
            }
        }

        /// <summary>
        /// An unknown index throws KeyNotFoundException.
        /// </summary>
        public RtaApplicationBinary GetApplicationBinary(uint applIndex) {
            return this.applBinaries[applIndex];
        }

        public IEnumerable<RtaAdditionalFile> GetAdditionalFiles(RtaApplicationBinary appl) {
            // Global files come first, then the application's own files. Every binary added
            // through AddApplicationBinary has a list, so the lookup succeeds for those binaries.
            return this.globalAdditionalFiles.Concat(this.additionalFiles[appl.Index]);
        }

        #endregion

        #region Protected interface

        /// <summary>
        /// A repeated index makes Add throw ArgumentException. A file list created earlier by
        /// AddDownloadFileInfo, for files read before their binary, is kept.
        /// </summary>
        protected void AddApplicationBinary(RtaApplicationBinary applBin) {
            uint applIndex = applBin.Index;

            this.applBinaries.Add(applIndex, applBin);

            if (!this.additionalFiles.ContainsKey(applIndex)) {
                this.additionalFiles.Add(applIndex, new List<RtaAdditionalFile>());
            }
        }

        protected void AddDownloadFileInfo(RtaAdditionalFile fileInfo) {
            // Files without an application index go to the global list, which is shared by every
            // application.
            if (fileInfo.ApplicationIndex != null) {
                uint applicationIndex = fileInfo.ApplicationIndex.Value;
                List<RtaAdditionalFile> fileInfos;
                if (!this.additionalFiles.TryGetValue(applicationIndex, out fileInfos)) {
                    fileInfos = new List<RtaAdditionalFile>();
                    this.additionalFiles.Add(applicationIndex, fileInfos);
                }

                this.additionalFiles[applicationIndex].Add(fileInfo);
            }
            else {
                this.globalAdditionalFiles.Add(fileInfo);
            }
        }

        #endregion

        #region Fields

        readonly private Dictionary<uint, RtaApplicationBinary> applBinaries;
        readonly private Dictionary<uint, List<RtaAdditionalFile>> additionalFiles;
        readonly private List<RtaAdditionalFile> globalAdditionalFiles;
        #endregion
    }

    /// <summary>
    /// Handles the single-line format. The value after the key is trimmed and becomes a binary with
    /// index 1 and an empty id, through the path-only constructor.
    /// </summary>
    class ApplicationInfo1 : ApplicationInfoBase {
        internal ApplicationInfo1(string rtaFile, string tmpDir, string line) {
            string binFile = line.Substring(RtaInfo.BinaryPrefix.Length).Trim();
            RtaApplicationBinary application = new RtaApplicationBinary(binFile);
            application.SetFileInfo(rtaFile, tmpDir);      
            this.AddApplicationBinary(application);
        }
    }
}
