/*
 * Wraps a single .rtap application image as a build result for download through IBuildResult. The
 * image is the application's only part, with index 1, and its name is the file name without
 * extension. Matches recognises a copy that is already loaded by that name and by the file's last
 * write time in UTC, which is read again on each access. Download registers the application on the
 * device and records its meta data. Only when the download restriction is granted does it set the
 * application information, assign cores from the steerer's core mapping and load the file, which
 * GetFile first checks for readability.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.HostCoreServer.DownloadManagement.Messages;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using torneTec.HostCoreServer.HWSystem.Frame;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// A build result that is a plain application image, downloaded as one application of one part.
    /// </summary>
    internal class ApplicationBinaryBuildResult : IBuildResult
    {
        /// <summary>
        /// The file extension of an application image.
        /// </summary>
        internal const string ApplicationImageFileExtension = ".rtap";

        /// <summary>
        /// Index of the image's single part: Download registers the application with it and stores
        /// the part under it.
        /// </summary>
        private const uint PartIndex = 1;

        private readonly string applicationFile;
        private readonly string appName;

        internal ApplicationBinaryBuildResult(string applicationFile)
        {
            this.applicationFile = applicationFile;
            // Example: "C:\apps\Motor.rtap" gives "Motor", the name that Matches compares and that
            // Download uses for the meta data, the progress text and the core mapping query.
            this.appName = Path.GetFileNameWithoutExtension(applicationFile);
        }

        /// <summary>
        /// Checks whether the file is an application image that can be downloaded without an .rta archive.
        /// </summary>
        /// <param name="buildResultPath">The path of the file.</param>
        /// <returns><see langword="true"/> for an application image.</returns>
        internal static bool CanDownloadDirectly(string buildResultPath)
        {
            // The comparison ignores case, so "Motor.RTAP" qualifies, while "Motor.rtap.bak" does
            // not, because only the last extension counts.
            return string.Equals(Path.GetExtension(buildResultPath), ApplicationImageFileExtension, StringComparison.OrdinalIgnoreCase);
        }

        private DateTime BuildDate { get { return File.GetLastWriteTimeUtc(this.applicationFile); } }

        /// <inheritdoc/>
        string IBuildResult.ApplicationName { get { return this.appName; } }

        /// <inheritdoc/>
        string IBuildResult.HostSourcePath { get { return this.applicationFile; } }

        /// <inheritdoc/>
        int IBuildResult.NumberOfApplicationParts { get { return 1; } }

        /// <inheritdoc/>
        bool IBuildResult.PrepareForDownload()
        {
            // A plain image needs no extraction, so there is nothing to prepare and the result is
            // always true.
            return true;
        }

        /// <inheritdoc/>
        bool IBuildResult.Matches(SmartHiLApplication loadedApp)
        {
            var parts = loadedApp.ApplicationParts.ToList();
            // The name comparison is ordinal and case-sensitive. A loaded application with more
            // than one part never matches, whatever its names.
            return parts.Count == 1 &&
                Path.GetFileNameWithoutExtension(parts[0].Name) == this.appName &&
                parts[0].BuildDate == this.BuildDate;
        }

        /// <inheritdoc/>
        bool IBuildResult.ConflictsWith(SmartHiLApplication loadedApp)
        {
            // Every loaded application is reported as a conflict, whatever its name or build date.
            return true;
        }

        /// <inheritdoc/>
        CompatibilityCheckResult IBuildResult.CheckHardwareCompatibility(IHimDeviceHandle deviceHandle,
            ITopology targetTopology, ITopologyComparer comparer)
        {
            // An application image carries no topology to compare with.
            DownloadPlugin_SmartHiL.SubmitMessage(new NoCompatibilityCheckWarningMsg());
            return CompatibilityCheckResult.CreateDefault();
        }

        /// <inheritdoc/>
        bool IBuildResult.Download(IHimDeviceHandle deviceHandle, ISteerer steerer, out SmartHiLApplication app)
        {
            // RegisterNew returns ids keyed by part index. With the single index 1, the lookup
            // picks that part's id.
            var appId = deviceHandle.ApplicationControl.RegisterNew(new[] { PartIndex })[PartIndex];
            var groupData = SmartHiLDevice.GetGroupMemberData(deviceHandle, appId);
            // The date is read once, so the part meta data and the ApplicationInfo carry the same
            // build date even if the file is rewritten during the download.
            var buildDate = this.BuildDate;
            // The application and its part are built before the restriction check, so the out
            // value is already set when Download returns false.
            app = new SmartHiLApplication(groupData.CoveringGroupID, groupData.MembersCount, deviceHandle);

            var appPart = new SmartHiLApplication.Part(appId, PartIndex, app);
            appPart.SetMetaData(string.Empty, this.appName, buildDate, this.appName, this.applicationFile);
            app[PartIndex] = appPart;

            // Disposing the restriction handle releases it on every exit, including the
            // DownloadException and the access exception thrown inside the block.
            using (var restriction = new ApplicationRestrictionHandle(deviceHandle, new[] { appId }))
            {
                if (restriction.Granted(HimAccessRestrictionLevelAp.Download))
                {
                    steerer.Info(DownloadPlugin_SmartHiL.SteererCommand.ProgressInfo, string.Format(DownloadPlugin_SmartHiL.Culture,
                        TextResources.LoadingApplicationProgressMsg, this.appName));

                    var appInfo = new ApplicationInfo();
                    appInfo.Id = string.Empty;
                    appInfo.BuildDate = buildDate;
                    appInfo.LoadDate = DateTime.UtcNow;
                    appInfo.GroupName = this.appName;
                    appInfo.Path = this.applicationFile;

                    var applicationHandle = restriction.GetHandle(appId);
                    deviceHandle.ApplicationControl.SetInformation(appId, appInfo, applicationHandle);

                    var coreIds = steerer.Query<IEnumerable<uint>>(DownloadPlugin_SmartHiL.SteererCommand.CoreMappingQuery, this.appName);
                    // A null mapping stops the download with a DownloadException after the message
                    // is submitted. At that point the information is already set, but no cores are
                    // assigned and nothing is loaded.
                    if (coreIds == null)
                    {
                        DownloadPlugin_SmartHiL.SubmitMessage(new CoreMappingFailedMsg(this.appName));
                        throw new DownloadException();
                    }

                    deviceHandle.ApplicationControl.AssignCoreIDs(appId, coreIds, applicationHandle);
                    // GetFile throws before Load when the image can't be opened, so Load is only
                    // reached with a path that was readable a moment earlier.
                    deviceHandle.ApplicationControl.Load(appId, ApplicationTarget.Target, this.GetFile(), applicationHandle);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the application image, checking that it can be read.
        /// </summary>
        private string GetFile()
        {
            try
            {
                // Opening and closing the file at once tests read access. FileNotFoundException
                // and DirectoryNotFoundException derive from IOException, so they are caught here
                // too.
                using (File.OpenRead(this.applicationFile))
                {
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                DownloadPlugin_SmartHiL.SubmitMessage(new RtaApplBinAccessErrorMsg(this.applicationFile));
                throw new BuildResultAccessException("Error while reading the application image.", e);
            }

            return this.applicationFile;
        }

        /// <summary>
        /// There is nothing to release, because the instance holds only the path and the name.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
