/*
 * Covers downloading an .rta archive that TestHost.Rta writes from a name, the required resources
 * and an optional topology, FIU configuration and version. The plugin is driven through a session:
 * BeginSession, CheckHardwareCompatibility with a TopologyComparer, CheckApplicationConflicts,
 * Download and EndDownloadSession. The tests check the compatibility states, the messages logged,
 * and each part's cores, extra files and resource tables on the device. They also check the
 * progress reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using Xunit;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins.Tests
{
    /// <summary>Download of an .rta: session, hardware compatibility check, conflicts, download.</summary>
    public class RtaDownloadTests
    {
        /// <summary>
        /// Required resources are written as an address followed by a properties comment holding
        /// the channel id. Going by the compatible case below, TestHost.Topology on the device has
        /// Ch11 and Ch12 but not Missing.
        /// </summary>
        private const string Ch11 = "1,{1},1 /*<properties><id>Ch_1_1</id></properties>*/";
        private const string Ch12 = "1,{2},1 /*<properties><id>Ch_1_2</id></properties>*/";
        private const string Missing = "3,{1},1 /*<properties><id>Ch_3_1</id></properties>*/";

        /// <summary>
        /// Calling StartDownloadSession directly returns DownloadPluginReturnedError, which the
        /// test name puts at the licence check. With no session open, CheckApplicationConflicts
        /// then throws DownloadException.
        /// </summary>
        [Fact]
        public void StartDownloadSessionStopsAtTheLicenceCheck()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string rta = host.Rta("Demo", new[] { Ch11 });

                Assert.Equal(PluginActionResult.DownloadPluginReturnedError, host.Call(p => p.StartDownloadSession(rta)));
                IEnumerable<IApplication> conflicts;
                Assert.Throws<DownloadException>(() => host.Plugin.CheckApplicationConflicts(out conflicts));
            }
        }

        /// <summary>
        /// The session holds the Control level on the connection until EndDownloadSession. While
        /// another handle holds that level, BeginSession throws DeviceAccessException and logs
        /// AcquireCNRestrictionFailedMsg; once the using block releases it, a session can begin
        /// again. Ending without a download reports Abort as the last progress status, and the
        /// first report is below 100.
        /// </summary>
        [Fact]
        public void SessionHoldsTheDeviceUntilItsEnd()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                var other = host.Device.OpenHandle();
                string rta = host.Rta("Demo", new[] { Ch11, Ch12 });

                host.BeginSession(rta);
                Assert.False(other.CreateAccessRestrictionHandle().SetLevel(HimAccessRestrictionLevelCn.Control));
                HardwareCompatibilityStates? states = null;
                host.Call(p => p.CheckHardwareCompatibility(new TopologyComparer(), out states));
                host.Call(p => { p.EndDownloadSession(); return 0; });

                using (var restriction = other.CreateAccessRestrictionHandle())
                {
                    Assert.True(restriction.SetLevel(HimAccessRestrictionLevelCn.Control));
                    Assert.Throws<DeviceAccessException>(() => host.BeginSession(rta));
                    Assert.Contains("AcquireCNRestrictionFailedMsg", host.Messages);
                }

                host.BeginSession(rta);
                Assert.False(other.CreateAccessRestrictionHandle().SetLevel(HimAccessRestrictionLevelCn.Control));
                host.Call(p => { p.EndDownloadSession(); return 0; });

                Assert.Equal(DownloadStatus.Abort, host.Progress.Last().Status);
                Assert.True(host.Progress.First().Progress < 100);
            }
        }

        /// <summary>
        /// In the first case both channels are on the device, so the result is compatible with no
        /// differences. In the second, Missing is absent, so patching is needed with
        /// PatchMissingMsg for Sig2, the second resource. An archive topology that differs from the
        /// device's, or an FIU line for Sig1 that is not enforced, gives IsRelinkingNeeded with a
        /// PatchDivergingMsg for both signals.
        /// </summary>
        [Theory]
        [InlineData(TestHost.Topology, null, Ch11, Ch12, HardwareCompatibilityStates.IsCompatible, null)]
        [InlineData(TestHost.Topology, null, Ch11, Missing, HardwareCompatibilityStates.IsPatchingNeeded, "PatchMissingMsg: Sig2")]
        [InlineData("1,{1},1;Ch_1_1;3;100;true\n1,{2},1;Ch_1_2;2;50;true\n", null, Ch11, Ch12,
            HardwareCompatibilityStates.IsRelinkingNeeded, "PatchDivergingMsg: Sig1|PatchDivergingMsg: Sig2")]
        [InlineData(TestHost.Topology, "Sig1;P1;1;1;FIU;OpenCircuit;NotEnforced\n", Ch11, Ch12,
            HardwareCompatibilityStates.IsRelinkingNeeded, "PatchDivergingMsg: Sig1|PatchDivergingMsg: Sig2")]
        public void CompatibilityCheckComparesTheArchiveWithTheDevice(string topology, string fiuConfig,
            string resource1, string resource2, HardwareCompatibilityStates expected, string differences)
        {
            using (var host = new TestHost())
            {
                host.Connect();
                host.BeginSession(host.Rta("Demo", new[] { resource1, resource2 }, topology: topology, fiuConfig: fiuConfig));
                var comparer = new TopologyComparer();
                HardwareCompatibilityStates? states = null;

                Assert.Equal(PluginActionResult.Succeeded, host.Call(p => p.CheckHardwareCompatibility(comparer, out states)));

                Assert.Equal(expected, states);
                // Each message is split on spaces into at most five pieces and the fifth is kept.
                // This drops the first four words and leaves, for example, "PatchMissingMsg:
                // Sig2". Several differences are joined with '|', and none gives the empty string.
                string found = string.Join("|", comparer.Differences.Select(d => d.Message.ToString().Split(' ', 5)[4]));
                Assert.Equal(differences ?? string.Empty, found);
            }
        }

        /// <summary>
        /// Each resource here becomes one image, as App1 and App2 in the download test show. Two
        /// images on a one-core device therefore set InconsistentTarget; HasFlag is used because
        /// other flags may be set with it.
        /// </summary>
        [Fact]
        public void MoreImagesThanCoresIsAnInconsistentTarget()
        {
            using (var host = new TestHost(cores: 1))
            {
                host.Connect();
                host.BeginSession(host.Rta("Demo", new[] { Ch11, Ch12 }));
                HardwareCompatibilityStates? states = null;

                host.Call(p => p.CheckHardwareCompatibility(new TopologyComparer(), out states));

                Assert.True(states.Value.HasFlag(HardwareCompatibilityStates.InconsistentTarget));
                Assert.Contains("NotEnoughCoresMsg", host.Messages);
            }
        }

        /// <summary>
        /// An archive holding only an image gives RtaIndexError, and version 4 gives RtaFileTooNew;
        /// both throw from BeginSession. The Control level is free afterwards, so a failed session
        /// does not keep it. An archive without a topology opens, but the check then returns
        /// PluginInternalError with RtaTopologyAccessError.
        /// </summary>
        [Fact]
        public void BrokenArchivesAreReported()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string noIndex = host.Zip("NoIndex.rta", new Dictionary<string, string> { { "pc101/App1.rtap", "image" } }, TestHost.BuildDate);
                string tooNew = host.Rta("TooNew", new[] { Ch11 }, version: 4);

                Assert.Throws<BuildResultAccessException>(() => host.BeginSession(noIndex));
                Assert.Contains("RtaIndexError", host.Messages);
                Assert.Throws<BuildResultAccessException>(() => host.BeginSession(tooNew));
                Assert.Contains("RtaFileTooNew", host.Messages);
                using (var other = host.Device.OpenHandle())
                {
                    Assert.True(other.CreateAccessRestrictionHandle().SetLevel(HimAccessRestrictionLevelCn.Control));
                }

                host.BeginSession(host.Rta("NoTopology", new[] { Ch11 }, topology: null));
                HardwareCompatibilityStates? states = null;
                Assert.Equal(PluginActionResult.PluginInternalError, host.Call(p => p.CheckHardwareCompatibility(new TopologyComparer(), out states)));
                Assert.Contains("RtaTopologyAccessError", host.Messages);
            }
        }

        /// <summary>
        /// A build result that does not exist throws and logs RtaFileNotFoundMsg, and the Control
        /// level on the connection stays free.
        /// </summary>
        [Fact]
        public void MissingBuildResultFailsTheSession()
        {
            using (var host = new TestHost())
            {
                host.Connect();

                Assert.Throws<BuildResultAccessException>(() => host.BeginSession(Path.Combine(host.Dir, "Gone.rta")));

                Assert.Contains("RtaFileNotFoundMsg", host.Messages);
                Assert.True(host.Device.OpenHandle().CreateAccessRestrictionHandle().SetLevel(HimAccessRestrictionLevelCn.Control));
            }
        }

        /// <summary>
        /// Any application already on the device, here Old, is listed as a conflict.
        /// </summary>
        [Fact]
        public void ConflictsAreTheApplicationsOnTheDevice()
        {
            using (var host = new TestHost())
            {
                host.LoadByOtherHost(host.Device.OpenHandle(), "Old", 1);
                host.Connect();
                host.BeginSession(host.Rta("Demo", new[] { Ch11 }));
                IEnumerable<IApplication> conflicts = null;

                host.Call(p => p.CheckApplicationConflicts(out conflicts));

                Assert.Equal("Old", conflicts.Single().Name);
            }
        }

        /// <summary>
        /// Downloading with start set replaces Old, so only Demo remains and the device holds its
        /// two parts. The images go to cores 0 and 1 in order, and the first part carries
        /// fiuconfig.csv then calib.dsb. All channels are found, so no resource tables are written.
        /// Without an FIU licence each part gets -1 and NoFiuLicenseMsg is logged.
        /// </summary>
        [Fact]
        public void DownloadReplacesTheConflictsAndLoadsEveryImage()
        {
            using (var host = new TestHost())
            {
                host.LoadByOtherHost(host.Device.OpenHandle(), "Old", 1);
                host.Connect();
                string rta = host.Rta("Demo", new[] { Ch11, Ch12 }, fiuConfig: "Sig1;P1;1;1;FIU;OpenCircuit;Enforced\n");
                IApplication app;

                Assert.Equal(PluginActionResult.Succeeded, host.Download(rta, true, out app));

                Assert.Equal("Demo", app.Name);
                Assert.Equal(new[] { "App1", "App2" }, app.ApplicationParts.Cast<IApplicationPart>().Select(p => p.Name));
                var parts = app.ApplicationParts.Cast<IApplicationPart>().Select(p => host.Device.GetPart((uint)p.LowLevelId)).ToList();
                Assert.Equal(new[] { "Demo" }, host.Call(p => p.GetLoadedApplications()).Select(a => a.Name));
                Assert.All(parts, part => Assert.Equal(ApplicationState.Running, part.Info.State));
                Assert.Equal(new uint[] { 0, 1 }, parts.SelectMany(part => part.Cores));
                Assert.Equal(new[] { "fiuconfig.csv", "calib.dsb" }, parts[0].AdditionalFiles);
                Assert.All(parts, part => Assert.Empty(part.ResourceTables));
                Assert.All(parts, part => Assert.Equal(-1, part.LicensedFiuCount));
                Assert.Contains("NoFiuLicenseMsg", host.Messages);
                Assert.Contains("ApplStartedMsg: Demo", host.Messages);
                Assert.Equal(2, host.Device.OpenHandle().GetAll().Count());
                Assert.Equal(DownloadStatus.Finished, host.Progress.Last().Status);
            }
        }

        /// <summary>
        /// Ch_1_1 is required at 1,{5},1. That address is not on the device, but the id is found at
        /// 1,{1},1, so the first part's g_ResourceMap points there. Missing maps to 0,{0},0, the
        /// address CompatibilityCheck skips, and Sig2 is simulated. Demo.acm puts App1 on core 2
        /// and App2 on core 3 instead of 0 and 1. Downloading without start leaves both parts
        /// Stopped.
        /// </summary>
        [Fact]
        public void DownloadPatchesMovedAndMissingChannelsAndMapsTheCores()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string moved = "1,{5},1 /*<properties><id>Ch_1_1</id></properties>*/";
                string rta = host.Rta("Demo", new[] { moved, Missing });
                host.WriteFile("Demo.acm", "App1: 2\nApp2: 3\n");
                IApplication app;

                Assert.Equal(PluginActionResult.Succeeded, host.Download(rta, false, out app));

                var parts = app.ApplicationParts.Cast<IApplicationPart>().Select(p => host.Device.GetPart((uint)p.LowLevelId)).ToList();
                Assert.Equal(new[] { "1,{1},1" }, parts[0].ResourceTables["g_ResourceMap"]);
                Assert.Equal(new[] { "0,{0},0" }, parts[1].ResourceTables["g_ResourceMap"]);
                Assert.Contains("SimulationMsg: Sig2", host.Messages);
                Assert.Equal(new uint[] { 2, 3 }, parts.SelectMany(part => part.Cores));
                Assert.All(parts, part => Assert.Equal(ApplicationState.Stopped, part.Info.State));
                Assert.Contains("ApplStoppedMsg: Demo", host.Messages);

                // Version 1: the image is named by its file name, without the folder written with '\'.
                rta = host.Rta("Gate", new[] { Ch11 }, version: 1);
                host.WriteFile("Gate.acm", "App1: 1\n");
                Assert.Equal(PluginActionResult.Succeeded, host.Download(rta, false, out app));
                Assert.Equal(new uint[] { 1 }, host.Device.GetPart((uint)app.ApplicationParts.Cast<IApplicationPart>().Single().LowLevelId).Cores);

                // A requirement with a moved and a missing channel is simulated whole.
                rta = host.Rta("Mixed", new[] { moved + ")\nDS_IO_CH(" + Missing });
                Assert.Equal(PluginActionResult.Succeeded, host.Download(rta, false, out app));
                // The one requirement covers two channels, so its map has two entries. Both are
                // 0,{0},0, even though the moved channel alone could have been found.
                Assert.Equal(new[] { "0,{0},0", "0,{0},0" }, host.Device.GetPart((uint)app.ApplicationParts.Cast<IApplicationPart>().Single().LowLevelId).ResourceTables["g_ResourceMap"]);
            }
        }

        /// <summary>
        /// Download before CheckHardwareCompatibility returns PluginInternalError. Download with
        /// DownloadProceeding.Abort throws DownloadException.
        /// </summary>
        [Fact]
        public void DownloadRefusesWithoutCheckAndOnAbort()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                host.BeginSession(host.Rta("Demo", new[] { Ch11 }));
                IApplication app = null;

                Assert.Equal(PluginActionResult.PluginInternalError,
                    host.Call(p => p.Download(DownloadTarget.Target, true, DownloadProceeding.Download, out app)));
                Assert.Throws<DownloadException>(
                    () => host.Plugin.Download(DownloadTarget.Target, true, DownloadProceeding.Abort, out app));
            }
        }

        /// <summary>
        /// The mapping line lacks the colon after App1, so parsing fails. The download returns
        /// DownloadPluginReturnedError and logs both AcmParsingFailedMsg and
        /// BinaryDownloadFailedMsg.
        /// </summary>
        [Fact]
        public void MalformedCoreMappingFailsTheDownload()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string rta = host.Rta("Demo", new[] { Ch11 });
                host.WriteFile("Demo.acm", "App1 2\n");
                IApplication app;

                Assert.Equal(PluginActionResult.DownloadPluginReturnedError, host.Download(rta, true, out app));

                Assert.Contains("AcmParsingFailedMsg", host.Messages);
                Assert.Contains("BinaryDownloadFailedMsg", host.Messages);
            }
        }
    }
}
