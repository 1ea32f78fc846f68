/*
 * Describes one application image packed inside an archive file and reads, on first use, the
 * resource table stored in the same archive folder. SetFileInfo has to run before any member that
 * opens the archive, because rtaFile and tmpDir are only assigned there. The first access through
 * Requirements, GetRequiredResources, RequiredResources, SetPatchInformation or
 * TryGetRequirementForResource parses the table once into two lookups: requirement to addresses,
 * and address to requirement. SetPatchInformation adds a map from changed addresses back to table
 * addresses, and TryGetRequirementForResource checks that map first. GetFile extracts the image
 * into the temporary directory on demand and rejects any path that would end up outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins {
    using torneTec.HostCoreServer.DownloadManagement.Messages;

    internal class RtaApplicationBinary {
        /// <summary>
        /// Each address line in the resource table is wrapped in this prefix and suffix, and only
        /// the text between them is kept.
        /// </summary>
        private const string ResourceRequirementPrefix = DownloadPlugin_SmartHiL.RESOURCE_ENTRY_PREFIX;
        private const string ResourceRequirementPostfix = DownloadPlugin_SmartHiL.RESOURCE_ENTRY_SUFFIX;

        /// <summary>
        /// The path-only constructor fixes this at 1 and sets id to an empty string.
        /// </summary>
        private readonly uint index;
        private readonly string id;
        private readonly string name;

        private readonly string archivePath;
        /// <summary>
        /// Cached on first need: BuildDate takes it from the archive entry's timestamp, and GetFile
        /// takes it from the extracted file's write time.
        /// </summary>
        private DateTime? buildDate;

        private string rtaFile;
        private string tmpDir;

        /// <summary>
        /// Maps each requirement to its addresses in the order they appear in the table.
        /// </summary>
        private Dictionary<string, List<string>> requiredAddresses;
        private List<string> requirements;
        /// <summary>
        /// When an address appears under several requirements, the later one overwrites the
        /// earlier.
        /// </summary>
        private Dictionary<string, string> addressToRequirement;
        /// <summary>
        /// Keyed by the patched address; the value is the matching address from the table.
        /// </summary>
        private Dictionary<string, string> addressChanges;

        internal RtaApplicationBinary(string path) {
            this.index = 1;
            this.id = "";
            this.archivePath = path;
            // Backslashes are turned into forward slashes first, so "pc101\Application.rtap" gives
            // the name "Application".
            this.name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
        }

        internal RtaApplicationBinary(uint index, string id, string path, string name) {
            this.index = index;
            this.id = id;
            this.archivePath = path;
            this.name = name;
        }

        internal void SetFileInfo(string rtaFile, string tmpDir) {
            this.rtaFile = rtaFile;
            this.tmpDir = tmpDir;
        }

        private void LoadResourceRequirements() {
            // A non-null requirements list means the table is already loaded. The catch below sets
            // it back to null, so a failed load is tried again on the next access.
            if (this.requirements != null) {
                return;
            }

            this.requirements = new List<string>();
            this.requiredAddresses = new Dictionary<string, List<string>>();
            this.addressToRequirement = new Dictionary<string, string>();
            this.addressChanges = new Dictionary<string, string>();

            try {
                // The table entry sits in the same archive folder as the image: the folder part of
                // archivePath is combined with RtaBuildResult.ResourceTableEntry.
                using (Stream stream = ZipFileHelper.GetStreamFromZipEntry(this.rtaFile, Path.Combine(Path.GetDirectoryName(this.archivePath.Replace('\\', '/')), RtaBuildResult.ResourceTableEntry)))
                using (StreamReader reader = new StreamReader(stream)) {
                    // The first character decides the format. With '#', lines starting with "# "
                    // open a named requirement and the following lines are its addresses.
                    // Otherwise every line is an address that is also its own requirement.
                    bool isXMD = (reader.Peek() == '#');
                    if (isXMD) {
                        string requirement = null;
                        while(!reader.EndOfStream) {
                            var line = reader.ReadLine();

                            if (line.StartsWith("# ")) {
                                requirement = line.Substring(2);
                                this.requirements.Add(requirement);
                                // If a requirement name repeats, Add throws and the catch below
                                // reports it.
                                this.requiredAddresses.Add(requirement, new List<string>());
                            }
                            else {
                                // With a prefix of length 3, a suffix of length 2 and a
                                // 10-character line, the address is the 5 characters starting at
                                // index 3. A line shorter than prefix plus suffix makes Substring
                                // throw, and the catch handles it.
                                string resourceAddress = line.Substring(ResourceRequirementPrefix.Length, line.Length - ResourceRequirementPrefix.Length - ResourceRequirementPostfix.Length);
                                this.requiredAddresses[requirement].Add(resourceAddress);
                                this.addressToRequirement[resourceAddress] = requirement;
                            }
                        }
                    }
                    else {
                        while(!reader.EndOfStream) {
                            var line = reader.ReadLine();

                            string resourceAddress = line.Substring(ResourceRequirementPrefix.Length, line.Length - ResourceRequirementPrefix.Length - ResourceRequirementPostfix.Length);
                            this.requirements.Add(resourceAddress);
                            this.requiredAddresses[resourceAddress] = new List<string>(1);
                            this.requiredAddresses[resourceAddress].Add(resourceAddress);
                            this.addressToRequirement[resourceAddress] = resourceAddress;
                        }
                    }
                }
            }
            catch(Exception ex) {
                // Resets the parsed state so the next access reads again, reports the failure as a
                // message, and rethrows it wrapped with the original exception as the inner one.
                this.requirements = null;
                this.requiredAddresses = null;
                this.addressToRequirement = null;

                DownloadPlugin_SmartHiL.SubmitMessage(new RtaResourceAccessError(this.rtaFile));

                throw new BuildResultAccessException("Error while reading resource information.", ex);
            }
        }

        internal IEnumerable<string> Requirements { get { this.LoadResourceRequirements(); return this.requirements; } }

        internal IEnumerable<string> GetRequiredResources(string requirement) {
            this.LoadResourceRequirements();
            // An unknown requirement throws KeyNotFoundException from the dictionary.
            return this.requiredAddresses[requirement];
        }

        /// <summary>
        /// Builds a new flat list on every call, in requirement order and then address order.
        /// </summary>
        internal IEnumerable<string> RequiredResources {
            get {
                this.LoadResourceRequirements();

                List<string> resourceRequirements = new List<string>();
                foreach(string requirement in this.requirements) {
                    resourceRequirements.AddRange(this.requiredAddresses[requirement]);
                }

                return resourceRequirements;
            }
        }

        /// <summary>
        /// Replaces any earlier patch information. For each pair, the first table address that
        /// contains the key as a substring is mapped from the pair's value. Pairs that match
        /// nothing are dropped, and two pairs with the same value make Add throw.
        /// </summary>
        internal void SetPatchInformation(IEnumerable<KeyValuePair<string, string>> changedAddresses) {
            this.LoadResourceRequirements();
            this.addressChanges = new Dictionary<string, string>();

            foreach(var changedAddress in changedAddresses) {
                var fromRequirement = this.requiredAddresses.Values.SelectMany(alist => alist).Where(a => a.Contains(changedAddress.Key)).FirstOrDefault();
                if (fromRequirement != null) {
                    this.addressChanges.Add(changedAddress.Value, fromRequirement);
                }
            }
        }

        internal bool TryGetRequirementForResource(string iocNetAddress, out string requirement) {
            this.LoadResourceRequirements();

            string queryAddress;
            // An address with no patch entry is looked up unchanged.
            if (!this.addressChanges.TryGetValue(iocNetAddress, out queryAddress)) {
                queryAddress = iocNetAddress;
            }

            return this.addressToRequirement.TryGetValue(queryAddress, out requirement);
        }

        internal uint Index { get { return this.index; } }
        internal string Id { get { return this.id; } }
        internal string Name { get { return this.name; } }

        internal DateTime BuildDate { get {
                if (!this.buildDate.HasValue) {
                    // Uses the archive entry's timestamp converted to UTC. If GetFile extracted
                    // the file first, the cached write time is returned instead.
                    this.buildDate = ZipFileHelper.GetDateTime(this.rtaFile, archivePath).ToUniversalTime();
                }

                return this.buildDate.Value;
            }
        }

        internal string GetFile() {
            // The check below also catches an archivePath that is rooted or that climbs up with
            // ".." segments, since either resolves outside tmpDir.
            string fileName = Path.Combine(this.tmpDir, this.archivePath);
            if (!IsInsideDirectory(this.tmpDir, fileName)) {
                throw new BuildResultAccessException("Application image file path is outside of the temporary directory.");
            }
            // A file that already exists is reused without extracting again, and the cached
            // buildDate is then left as it was.
            if (!File.Exists(fileName)) {
                ZipFileHelper.ExtractZipEntryToDir(this.rtaFile, this.archivePath, this.tmpDir);
                this.buildDate = File.GetLastWriteTimeUtc(fileName);
            }

            return fileName;
        }

        internal static bool IsInsideDirectory(string baseDir, string path) {
            // An empty or null baseDir means the current directory. Both paths are made absolute
            // and compared without regard to case.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator makes a base of "C:\tmp" accept "C:\tmp\a" but not
            // "C:\tmp2\a".
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullBase.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
