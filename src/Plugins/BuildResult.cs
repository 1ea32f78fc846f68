using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.MessageWrapper;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.DownloadManagement;
using torneTec.HostCoreServer.DownloadManagement.Messages;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using torneTec.HostCoreServer.HWSystem.Frame;
using System;
using System.IO;
using System.IO.Compression;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// Factory for receiving IBuildResult instances.
    /// </summary>
    internal static class BuildResult
    {
        /// <summary>
        /// The container type <c>BUILDRESULTS</c>.
        /// </summary>
        internal const string BuildResults = "BUILDRESULTS";

        /// <summary>
        /// The file extension of an .rta file.
        /// </summary>
        internal const string RtaFileExtension = ".rta";

        /// <summary>
        /// Creates an IBuildResult form the specified path.
        /// </summary>
        /// <param name="buildResultPath">The path to a build result. Currently, that's a .rta file.</param>
        /// <returns>
        ///     The IBuildResult instance representing <paramref name="buildResultPath" />.
        ///     If an error occurs do not throw an exception but return an InvalidBuildResult
        ///     which submits the adequat error message when PrepareForDownload is called.
        /// </returns>
        internal static IBuildResult Create(string buildResultPath)
        {
            // 02.14.2018 Story(29407)
            if (!File.Exists(buildResultPath))
            {
                // A missing file raises no exception here. Its message is held until
                // PrepareForDownload is called.
                var msg = new RtaFileNotFoundMsg(buildResultPath);
                return new InvalidBuildResult(msg);
            }

            // 11.11.2016 Story(24391): We currently expect .rta files. (This might changes.)
            if (!string.Equals(Path.GetExtension(buildResultPath), RtaFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                // Apart from .rta, only .rtap images are accepted, compared case-insensitively.
                if (!ApplicationBinaryBuildResult.CanDownloadDirectly(buildResultPath))
                {
                    // Unsupported extensions also use the not-found message.
                    var msg = new RtaFileNotFoundMsg(buildResultPath);
                    return new InvalidBuildResult(msg);
                }

                return new ApplicationBinaryBuildResult(buildResultPath);
            }

            return new RtaBuildResult(buildResultPath);
        }

        /// <summary>
        /// Result for a path that cannot be downloaded. Its only job is to report its error.
        /// </summary>
        private class InvalidBuildResult : IBuildResult
        {
            private readonly BaseMessage errorMsg;

            internal InvalidBuildResult(BaseMessage errorMsg)
            {
                this.errorMsg = errorMsg;
            }

            public string ApplicationName { get { return string.Empty; } }
            public string HostSourcePath { get { return string.Empty; } }
            public string ApplicationBinaryFile { get { return string.Empty; } }
            /// <summary>
            /// With zero parts, the multicore license check in StartDownloadSession is skipped.
            /// </summary>
            public int NumberOfApplicationParts { get { return 0; } }
            public DateTime BuildTime { get { return DateTime.MinValue; } }

            public bool PrepareForDownload()
            {
                DownloadPlugin_SmartHiL.SubmitMessage(this.errorMsg);
                // Returning false has to stop the caller, because the compatibility check and
                // download both throw here.
                return false;
            }

            public CompatibilityCheckResult CheckHardwareCompatibility(IHimDeviceHandle deviceHandle,
                ITopology targetTopology, ITopologyComparer comparer)
            {
                throw new NotSupportedException();
            }

            public bool Download(IHimDeviceHandle deviceHandle, ISteerer steerer, out SmartHiLApplication application)
            {
                throw new NotSupportedException();
            }

            public bool Matches(SmartHiLApplication loadedApp)
            {
                // This never matches, so looking up a loaded application for an invalid path finds
                // none.
                return false;
            }

            public bool ConflictsWith(SmartHiLApplication loadedApp)
            {
                return false;
            }

            public void Dispose()
            {
            }
        }
    }
}
