using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.FundamentalTypes;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// Reads the FIU (failure insertion unit) configuration of an .rta archive, the fiuconfig.csv.
    /// One entry a line: name;pin name;module;channels;FIU type;ECU faults;load rejection.
    /// </summary>
    internal static class FiuConfigAccess
    {
        /// <summary>
        /// The name of the FIU configuration among the [File] entries of the info.application.
        /// </summary>
        internal const string FiuConfigFileName = "fiuconfig.csv";

        /// <summary>
        /// The number of FIUs that one FIU licence group grants more than the one before it.
        /// </summary>
        private const int FiusPerLicenseGroup = 8;

        /// <summary>
        /// Licence group names are this prefix plus the cumulative FIU count, e.g.
        /// "SmartHiL_FIU_8", then "SmartHiL_FIU_16".
        /// </summary>
        private const string FiuLicenseGroupPrefix = "SmartHiL_FIU_";

        /// <summary>
        /// An IoC net address "module,{channel},pin".
        /// </summary>
        private static readonly Regex IocNetAddress = new Regex(@"^\s*(\d+)\s*,\s*\{\s*(\d+)\s*\}");

        /// <summary>
        /// Reads the valid entries of the fiuconfig.csv of the archive; none when the archive has none.
        /// </summary>
        /// <param name="buildResult">The .rta archive.</param>
        /// <param name="entries">The valid entries.</param>
        internal static void ParseSignalListOfFiuConfigurationCsv(RtaBuildResult buildResult, out List<FiuConfigEntry> entries)
        {
            entries = new List<FiuConfigEntry>();

            IRtaInfo rtaInfo = buildResult.ArchiveInfo;
            // Only the first matching file across all application images is read, with the name
            // compared case-insensitively. Further files with the same name are ignored.
            RtaAdditionalFile fiuConfig = rtaInfo.ApplicationBinaries.SelectMany(rtaInfo.GetAdditionalFiles)
                .FirstOrDefault(file => string.Equals(file.Name, FiuConfigFileName, StringComparison.OrdinalIgnoreCase));
            if (fiuConfig == null)
            {
                return;
            }

            // The addresses of all images are pooled, so every entry is checked against the whole
            // archive and not only its own image.
            List<string> iocNetAddresses = rtaInfo.ApplicationBinaries.SelectMany(appl => appl.RequiredResources).ToList();
            foreach (string line in File.ReadAllLines(fiuConfig.GetFile()))
            {
                // Blank lines are skipped before parsing. Lines that do not give a valid entry are
                // dropped without a message.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var entry = new FiuConfigEntry(line, iocNetAddresses);
                if (entry.ValidEntry)
                {
                    entries.Add(entry);
                }
            }
        }

        /// <summary>
        /// Gets the required addresses of a module.
        /// </summary>
        /// <param name="module">The module number.</param>
        /// <param name="iocNetAddresses">The required IoC net addresses.</param>
        /// <returns>The addresses of the module, keyed by channel.</returns>
        internal static Dictionary<int, string> GetModuleIocNetAddresses(string module, List<string> iocNetAddresses)
        {
            var addresses = new Dictionary<int, string>();
            foreach (string address in iocNetAddresses)
            {
                Match match = IocNetAddress.Match(address);
                // The match is textual, so module "03" does not match the address "3,{1},2". The
                // module is trimmed because the captured group holds digits only.
                if (match.Success && match.Groups[1].Value == module.Trim())
                {
                    // For "2,{5},1" the channel key is 5. A later address on the same channel
                    // replaces an earlier one.
                    addresses[int.Parse(match.Groups[2].Value)] = address;
                }
            }

            return addresses;
        }

        /// <summary>
        /// Gets the channel numbers of a comma separated list.
        /// </summary>
        internal static int[] GetModuleChannels(string channels)
        {
            // Empty items are skipped: "1, 2,,4" gives [1, 2, 4]. A non-numeric item makes
            // int.Parse throw FormatException.
            return channels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(channel => int.Parse(channel.Trim())).ToArray();
        }

        /// <summary>
        /// Gets the configured ECU faults of a comma separated list of names.
        /// </summary>
        internal static EcuFaults GetConfiguredEcuFaults(string ecuFaults)
        {
            EcuFaults faults;
            // Names are matched case-insensitively, and any text that does not parse gives
            // Unknown.
            return Enum.TryParse(ecuFaults, true, out faults) ? faults : EcuFaults.Unknown;
        }

        /// <summary>
        /// Gets the configured load rejection: Enforced, NotEnforced or Irrelevant.
        /// </summary>
        internal static FiuOptions GetConfiguredLoadRejection(string loadRejection)
        {
            FiuOptions option;
            // Text that does not parse gives None.
            return Enum.TryParse(loadRejection.Trim(), true, out option) ? option : FiuOptions.None;
        }

        /// <summary>
        /// Gets the FIU licence groups that are needed for <paramref name="requiredCount"/> FIUs.
        /// </summary>
        /// <param name="requiredCount">The number of FIUs needed.</param>
        /// <returns>The required count and the licence groups in ascending order, each with the number of FIUs it grants.</returns>
        internal static Pair<int, List<Pair<int, IDisposable>>> GetFiuGroups(int requiredCount)
        {
            var groups = new List<Pair<int, IDisposable>>();
            // One group per started block of 8 FIUs: 20 FIUs give groups 8, 16 and 24. Zero or a
            // negative count gives no groups.
            for (int count = 0; count < requiredCount;)
            {
                count += FiusPerLicenseGroup;
                groups.Add(FTuple.Get(count, LManager.Group(group => { }, FiuLicenseGroupPrefix + count)));
            }

            return FTuple.Get(requiredCount, groups);
        }
    }
}
