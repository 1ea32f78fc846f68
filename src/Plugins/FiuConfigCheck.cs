using System.Collections.Generic;
using System.Text.RegularExpressions;
using torneTec.HostCoreServer.HWSystem.Frame;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// Compares the load rejection of the FIU configuration with the target's topology.
    /// </summary>
    internal static class FiuConfigCheck
    {
        /// <summary>
        /// Marks the entries whose load rejection (Enforced or NotEnforced) differs from the
        /// target's on one of their addresses.
        /// </summary>
        /// <param name="targetTopology">The topology of the target.</param>
        /// <param name="entries">The FIU configuration entries.</param>
        /// <returns>Whether any entry has changes.</returns>
        internal static FiuConfigCheckResult Check(ITopology targetTopology, List<FiuConfigEntry> entries)
        {
            var result = new FiuConfigCheckResult();
            foreach (var entry in entries)
            {
                bool matches = true;
                if (entry.LoadRejection == FiuOptions.Enforced || entry.LoadRejection == FiuOptions.NotEnforced)
                {
                    foreach (string address in entry.IocNetAddresses.Values)
                    {
                        // The rt-lib meta data trails the address.
                        Match match = Regex.Match(address, @"(.*)/\*<properties><id>(.*)</id></properties>\*/");
                        TopologyChannel channel;
                        if (targetTopology != null &&
                            targetTopology.Channels.TryGetValue(match.Success ? match.Groups[1].Value.Trim() : address, out channel) &&
                            channel.LoadRejection != (entry.LoadRejection == FiuOptions.Enforced))
                        {
                            matches = false;
                        }
                    }
                }

                entry.LoadRejectionMatchesWithTarget = matches;
                entry.HasLoadRejectionChanges = !matches;
                result.HasInternalLoadRejectionChanges |= !matches;
            }

            return result;
        }
    }
}
