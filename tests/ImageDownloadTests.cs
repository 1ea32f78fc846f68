/*
 * Checks downloading a bare .rtap image instead of an .rta archive. The session accepts it, the
 * hardware check reports IsCompatible with a warning that no check was made, and the download
 * yields one application of one part on core 0, started. It also checks how a loaded image is
 * found again and which files a session refuses.
 */
using System;
using System.IO;
using System.Linq;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using Xunit;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins.Tests
{
    /// <summary>Download of a plain application image.</summary>
    public class ImageDownloadTests
    {
        [Fact]
        public void ImageDownloadsAsOneApplicationOfOnePart()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string image = host.WriteFile("Solo.rtap", "image");
                host.BeginSession(image);
                HardwareCompatibilityStates? states = null;
                IApplication app = null;

                host.Call(p => p.CheckHardwareCompatibility(new TopologyComparer(), out states));
                Assert.Equal(HardwareCompatibilityStates.IsCompatible, states);
                Assert.Contains("NoCompatibilityCheckWarningMsg", host.Messages);

                Assert.Equal(PluginActionResult.Succeeded,
                    host.Call(p => p.Download(DownloadTarget.Target, true, DownloadProceeding.Download, out app)));

                Assert.Equal("Solo", app.Name);
                // LowLevelId carries the device's part id, cast to uint to look the part up on the
                // device.
                var part = host.Device.GetPart((uint)app.ApplicationParts.Cast<IApplicationPart>().Single().LowLevelId);
                Assert.Equal(new uint[] { 0 }, part.Cores);
                Assert.Equal(ApplicationState.Running, part.Info.State);
                Assert.Equal("Solo.rtap", part.Info.Name);
            }
        }

        /// <summary>
        /// A loaded image is matched by its path and its file time. A different file gives null,
        /// and so does the same path once its last write time is moved an hour ahead.
        /// </summary>
        [Fact]
        public void LoadedImageIsFoundByItsPathAndBuildDate()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string image = host.WriteFile("Solo.rtap", "image");
                IApplication app;
                host.Download(image, false, out app);

                Assert.Same(app, host.Call(p => p.GetLoadedApplication(image)));
                Assert.Null(host.Call(p => p.GetLoadedApplication(host.WriteFile("Other.rtap", "image"))));
                File.SetLastWriteTimeUtc(image, DateTime.UtcNow.AddHours(1));
                Assert.Null(host.Call(p => p.GetLoadedApplication(image)));
            }
        }

        /// <summary>
        /// An existing .txt and an absent .rtap both make BeginSession throw
        /// BuildResultAccessException and log RtaFileNotFoundMsg.
        /// </summary>
        [Theory]
        [InlineData("Notes.txt", true)]
        [InlineData("Gone.rtap", false)]
        public void OtherFilesAreRefused(string fileName, bool exists)
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string path = exists ? host.WriteFile(fileName, "text") : Path.Combine(host.Dir, fileName);

                Assert.Throws<BuildResultAccessException>(() => host.BeginSession(path));
                Assert.Contains("RtaFileNotFoundMsg", host.Messages);
            }
        }
    }
}
