/*
 * Downloads a build result onto a SmartHiL device and manages the applications already loaded
 * there. A download manager first calls StartDownloadSession, which secures the firmware license
 * (plus a core license for multi-part builds) and opens a DownloadSession.
 * CheckHardwareCompatibility must then store a check result, and Download uses it: it unloads
 * conflicting applications and hands the device a steerer of named query callbacks.
 * EndDownloadSession reports Finished or Abort and drops the session. While the session field is
 * set it blocks a second start, and the application queries read from it instead of the device;
 * device state changes are re-raised to subscribers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using torneTec.Common.Foundation.BasicDataStructures.Steerer;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.MessageWrapper;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.DownloadManagement;
using torneTec.HostCoreServer.DownloadManagement.Messages;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using BasicDataStructureInterfaces = torneTec.Common.Foundation.BasicDataStructureInterfaces;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    [DownloadPlugin("SmartHil")]
    public class DownloadPlugin_SmartHiL : IDownloadPlugin, IApplicationHandlingPlugin, IDisposable
    {
        #region ---------- SteererCommands ----------

        /// <summary>
        /// Query names the device looks up on the steerer; Download binds the four query names to
        /// callbacks, while progress text reaches the plugin through the steerer's InfoFunctor.
        /// </summary>
        internal static class SteererCommand
        {
            internal const string //Steerer Command
            ProgressInfo = "Progress";

            internal const string //Steerer Command
            AutoStartQuery = "AutoStart";

            internal const string //Steerer Command
            CheckResultQuery = "CheckResult";

            internal const string //Steerer Command
            PatchDivergingChannelsQuery = "PatchDivergingChannels";

            internal const string //Steerer Command
            CoreMappingQuery = "CoreMapping";
        }
        #endregion

        #region ---------- Constants ----------
        /// <summary>
        /// The core-mapping file sits beside the build result with the same base name, so
        /// "dir/app.x" is paired with "dir/app.acm".
        /// </summary>
        const string ApplicationCoreMappingFileExtension = ".acm";
        /// <summary>
        /// Each mapping line has the form "name: 0, 2"; the colon separates the application name
        /// from its comma-separated core ids.
        /// </summary>
        const char MappingSplitChar = ':';
        const char CoreSeparatorChar = ',';

        /// <summary>
        /// These name and number values tag every message wrapper created in SubmitMessage and
        /// CreateContext.
        /// </summary>
        internal const string // Module Name
        MODULE_NAME = "DownloadPlugin_TypeA";

        internal const int
        MODULE_MAIN_NR = 211;
        
        internal const int
        MODULE_SUB_NR = 49;

        internal const string
        RESOURCE_ENTRY_PREFIX = "DS_IO_CH(";

        internal const string
        RESOURCE_ENTRY_SUFFIX = ")";

        internal const string
        DS_IO_NONE = "0,{0},0";

        internal const string
        RESOURCE_MAP = "g_ResourceMap";

        #endregion
        #region ---------- Constructors and Destructor ----------

        /// <summary>
        /// Passing a null provider makes the main constructor build the device with its
        /// two-argument constructor.
        /// </summary>
        public DownloadPlugin_SmartHiL(IDeviceLinkInfo deviceLink, object dlMgrLock)
            : this(deviceLink, null, dlMgrLock)
        { }

        /// <summary>
        /// Each license group has its own lock so that checking for null, re-requesting and
        /// applying a group happen as one step against the release callbacks that null it.
        /// </summary>
        object firmwareGroupLock = new object();
        object coreGroupLock = new object();
        
        /// <summary>
        /// The device listener is attached before any license work, and a failed simple firmware
        /// license only submits a warning, so construction still succeeds; StartDownloadSession
        /// later asks the same group for a complex license.
        /// </summary>
        public DownloadPlugin_SmartHiL(IDeviceLinkInfo deviceLink, IDeviceProvider deviceProvider, object dlMgrLock)
        {
            this.dlmgrLock = dlMgrLock;
            
            if (deviceProvider == null) {
               this.targetDevice = new SmartHiLDevice(deviceLink, this.dlmgrLock);
            } else {
               this.targetDevice = new SmartHiLDevice(deviceLink, deviceProvider, this.dlmgrLock);
            }

            this.targetDevice.ApplicationStateChanged += ApplicationStateEventListener;

            // Check for Firmware-Licence
            lock (firmwareGroupLock)
            {
                // Create the Firmware LicenseGroup
                // with a LicenseRelease-Delegate
                firmwareGroup = targetDevice.GetFirmwareGroup(ReleaseFirmwareGroup);

                if (!BasicDataStructureInterfaces.LManager.ApplySimple(firmwareGroup))
                    SubmitMessage(new NoRTLibLicenseWarning(targetDevice.Name));
            }
        }

        /// <summary>
        /// Passing false keeps the finalizer from touching the device and session, which are
        /// managed objects.
        /// </summary>
        ~DownloadPlugin_SmartHiL()
        {
            Dispose(false);
        }
        #endregion

        #region ---------- IDownloadPlugin<T> Member ----------

        #region Fields

        /// <summary>
        /// The device is owned by this plugin and is disposed in Dispose(true).
        /// </summary>
        private readonly SmartHiLDevice targetDevice;
        /// <summary>
        /// Null while no download is running; set by StartDownloadSession and reset by
        /// EndDownloadSession or EndDownloadSessionPrematurely.
        /// </summary>
        private DownloadSession session;
        private readonly object dlmgrLock;
        private bool disposed = false;

        /// <summary>
        /// A null group means its licenses were released; StartDownloadSession requests a new group
        /// in that case.
        /// </summary>
        IDisposable firmwareGroup;
        IDisposable coreGroup;

        /// <summary>
        /// Free all licenses of the <see cref="firmwareGroup"/>
        /// </summary>
        private void ReleaseFirmwareGroup()
        {
            // Passed to the device as the release callback, so after a release the next
            // StartDownloadSession fetches a fresh group.
            lock (firmwareGroupLock)
                firmwareGroup = null;
        }
        #endregion

        #region Methods

        #region StartDownloadSession
        public PluginActionResult StartDownloadSession(string buildResultPath)
        {
            // Only one session can be open; a second start before EndDownloadSession fails and
            // leaves the first session untouched.
            if (session != null) return PluginActionResult.DownloadPluginReturnedError;

            lock (firmwareGroupLock)
            {
                // The group may have been released since construction, so it is requested again
                // here.
                if (firmwareGroup == null)
                    // Create the FirmwareLicense Group with a
                    // LicenseReleaseAction-Delegate
                    firmwareGroup = targetDevice.GetFirmwareGroup(ReleaseFirmwareGroup);

                // A refused complex license returns before any progress event or session exists,
                // so no Abort is reported in that case.
                if(!BasicDataStructureInterfaces.LManager.ApplyComplex(firmwareGroup))
                    return PluginActionResult.DownloadPluginReturnedError;
            }

            string msg = string.Format(
                TextResources.PreparingDownloadProgressMsg,
                Path.GetFileName(buildResultPath));

            // The first progress report uses 1 percent and the file name of the build result.
            OnDownloadProgress(new DownloadProgressEventArgs(GetApplicationName(buildResultPath),
                                              DownloadStatus.Downloading, 1, msg));
            try
            {
                // The session constructor reads the build result and may throw; the catch blocks
                // below map each exception type to a result code.
                session = new DownloadSession(targetDevice, buildResultPath);

                // Build resuts that are built with a multicore target
                // needs at least a simple license for the FirmwareLibrary and a
                // complex license for using more than one core
                if (session.BuildResult.NumberOfApplicationParts > 1)
                {
                    lock (coreGroupLock)
                    {
                        if (coreGroup == null)
                            coreGroup = targetDevice.GetCoreGroup(ReleaseCoreGroup);
                        if (!BasicDataStructureInterfaces.LManager.ApplyComplex(coreGroup))
                        {
                            // The session is already assigned here, so the premature end disposes
                            // it and resets the field.
                            EndDownloadSessionPrematurely(buildResultPath);
                            return PluginActionResult.DownloadPluginReturnedError;
                        }
                    }
                }
            }
            catch (DeviceAccessException)
            {
                EndDownloadSessionPrematurely(buildResultPath);
                return PluginActionResult.DownloadPluginReturnedError;
            }
            catch (BuildResultAccessException)
            {
                EndDownloadSessionPrematurely(buildResultPath);
                return PluginActionResult.BuildResultAccessFailed;
            }
            catch (Exception)
            {
                EndDownloadSessionPrematurely(buildResultPath);
                return PluginActionResult.PluginInternalError;
            }
            return PluginActionResult.Succeeded;
        }

        /// <summary>
        /// Signals a connected download manager that the download was aborted
        /// because of some error.
        /// </summary>
        /// <param name="buildResultPath"></param>
        private void EndDownloadSessionPrematurely(string buildResultPath)
        {
            // Abort is sent even when session is still null because its constructor threw, so
            // every failed start after the license check ends with an Abort event.
            OnDownloadProgress(
                new DownloadProgressEventArgs(
                    GetApplicationName(buildResultPath), DownloadStatus.Abort));

            if (session != null)
            {
                session.Dispose();
                session = null;
            }
        }

        /// <summary>
        /// Free all licenses of the <see cref="coreGroup"/>
        /// </summary>
        private void ReleaseCoreGroup()
        {
            lock (coreGroupLock)
                coreGroup = null;
        }
        #endregion

        #region EndDownloadSession
        /// <summary>
        /// Does nothing without a session; reports Finished at 100 when Download set Succeeded and
        /// Abort otherwise, then disposes the session.
        /// </summary>
        public void EndDownloadSession()
        {
            if (session != null)
            {
                if (session.Succeeded)
                    OnDownloadProgress(
                        new DownloadProgressEventArgs(session.BuildResult.ApplicationName,
                        DownloadStatus.Finished, 100));
                else OnDownloadProgress(
                        new DownloadProgressEventArgs(session.BuildResult.ApplicationName,
                        DownloadStatus.Abort));
                session.Dispose();
                session = null;
            }
        }
        #endregion

        #region CheckHardwareCompatibility
        public PluginActionResult CheckHardwareCompatibility(ITopologyComparer comparer, out HardwareCompatibilityStates? compatibility)
        {
            // Missing session is a caller error here and throws, unlike the result codes used for
            // device failures.
            if (session == null)
                throw new DownloadException("No download session has been initialized!");

            // Assigning the out parameter first means every catch branch below returns with
            // compatibility set to null.
            compatibility = null;
            
            SessionProgressed(TextResources.CheckingCompatibilityProgressMsg);
            try
            {
                CompatibilityCheckResult compatibilityCheck = targetDevice.CheckHardwareCompatibility(session.BuildResult, comparer);
                // Download refuses to run until this result is stored on the session.
                session.CompatibilityCheckResult = compatibilityCheck;
                compatibility = compatibilityCheck.CompatibilityStates;
            }
            catch (DeviceAccessException)
            {
                return PluginActionResult.PluginInternalError;
            }
            catch (BuildResultAccessException)
            {
                return PluginActionResult.PluginInternalError;
            }
            catch (Exception)
            {
                return PluginActionResult.PluginInternalError;
            }
            return PluginActionResult.Succeeded;
        }
        #endregion

        #region CheckApplicationConflicts
        public PluginActionResult CheckApplicationConflicts(out IEnumerable<IApplication> applications)
        {
            if (session == null)
                throw new DownloadException("No download session has been initialized!");

            // Copies the session's conflicts into a new list handed to the caller.
            applications = new List<IApplication>(session.ConflictingApplications);
            return PluginActionResult.Succeeded;
        }
        #endregion CheckApplicationConflicts

        #region Download
        public PluginActionResult Download(DownloadTarget target, bool autoStart, DownloadProceeding proceeding, out IApplication application)
        {
            BasicDataStructureInterfaces.ISteerer steerer;
            BasicDataStructureInterfaces.Functor<BasicDataStructureInterfaces.ISteerer, string, ICollection, Object>
                autoStartQuery, checkResultQuery, patchChannelsQuery, coreMappingQuery;
            SmartHiLApplication downloadedApplication;

            application = null;

            if (session == null)
                throw new DownloadException("No download session has been initialized!");

            bool patchOptionalChannels = false;
            // DownloadWithoutOptionalHardware and any unlisted value patch optional channels,
            // DownloadWithDivergingChannelInformation does not, and Abort throws.
            switch (proceeding)
            {
                case DownloadProceeding.Abort:
                    //Indicates a internal program error and should never occur, because a download will not be
                    // called if abort was chosen.
                    throw new DownloadException("Internal Error: Download() was called but 'DownloadProceeding' is set to 'Abort'.");

                case DownloadProceeding.DownloadWithoutOptionalHardware:
                    patchOptionalChannels = true;
                    break;

                case DownloadProceeding.DownloadWithDivergingChannelInformation:
                    patchOptionalChannels = false;
                    break;

                default:
                    patchOptionalChannels = true;
                    break;
            }
            try
            {
                // Requires CheckHardwareCompatibility to have run; this early return leaves the
                // session open, unlike the failures below.
                if (session.CompatibilityCheckResult == null)
                    return PluginActionResult.PluginInternalError;

                // Conflicting applications are unloaded one by one before the download; the first
                // failure ends the session, and applications unloaded before it stay unloaded.
                foreach (SmartHiLApplication app in session.ConflictingApplications)
                {
                    SessionProgressed(string.Format(TextResources.UnloadingApplicationProgressMsg, app.Name));
                    if (!targetDevice.UnloadApplication(app))
                    {
                        SubmitMessage(new ApplUnloadFailedMsg(app.Name, targetDevice.Name));
                        EndDownloadSession();
                        return PluginActionResult.DownloadPluginReturnedError;
                    }
                }
                // The device sends progress text as the first argument, which SessionProgressed
                // reports with the percentage from session.Progress().
                steerer = new SimpleSteerer
                {
                    InfoFunctor = delegate(BasicDataStructureInterfaces.ISteerer pSteerer, string pName, object[] pArgs)
                    {
                        SessionProgressed((string)pArgs[0]); // progress is in the first parameter
                    }
                };

                // These callbacks capture autoStart, session and patchOptionalChannels and are
                // evaluated only when the device queries them during the download.
                autoStartQuery = delegate(BasicDataStructureInterfaces.ISteerer pSteerer, string pName, ICollection pArgs)
                {
                    return autoStart;
                };

                checkResultQuery = delegate(BasicDataStructureInterfaces.ISteerer pSteerer, string pName, ICollection pArgs)
                {
                    return session.CompatibilityCheckResult;
                };

                patchChannelsQuery = delegate(BasicDataStructureInterfaces.ISteerer pSteerer, string pName, ICollection pArgs)
                {
                    return patchOptionalChannels;
                };

                // The default mapping ignores the application name and assigns the first free
                // core.
                coreMappingQuery = delegate(BasicDataStructureInterfaces.ISteerer pSteerer, string pName, ICollection pArgs)
                {
                    return GetDefaultCoreIds(targetDevice.Handle);
                };

                {
                    string coreMappingFile = GetApplicationCoreMappingFile(session.BuildResult.HostSourcePath);

                    // When a mapping file exists it replaces the default callback; the file is
                    // parsed on the first query and the captured dictionary is reused for later
                    // ones.
                    if (File.Exists(coreMappingFile))
                    {
                        IDictionary<string, IList<UInt32>> mapping = null;
                        coreMappingQuery = delegate(BasicDataStructureInterfaces.ISteerer pSteerer, string pName, ICollection pArgs)
                        {
                            if (mapping == null)
                                mapping = ParseApplicationCoreMappingFile(coreMappingFile);

                            var args = new ArrayList(pArgs);
                            string applicationName = (string)args[0];
                            // The application name comes from the first query argument; a name
                            // missing from the file makes the indexer throw KeyNotFoundException.
                            return mapping[applicationName];
                        };
                    }
                }

                // Adds the query callbacks to the steerer holding the InfoFunctor, given as
                // alternating name and callback entries.
                steerer = SimpleSteerer.CreateFromNamedFunctors(steerer, new object[] 
                    { 
                      SteererCommand.AutoStartQuery, autoStartQuery,
                      SteererCommand.CheckResultQuery, checkResultQuery, 
                      SteererCommand.PatchDivergingChannelsQuery, patchChannelsQuery,
                      SteererCommand.CoreMappingQuery, coreMappingQuery
                    });

                // A false result submits a failure message and ends the session, which reports
                // Abort because Succeeded is still false.
                if (!targetDevice.Download(session.BuildResult, steerer, out downloadedApplication))
                {
                    SubmitMessage(new BinaryDownloadFailedMsg(session.BuildResult.ApplicationName,
                                                              targetDevice.Name));
                    EndDownloadSession();
                    return PluginActionResult.DownloadPluginReturnedError;
                }
                application = downloadedApplication;
            }
            catch (DeviceAccessException)
            {
                EndDownloadSession();
                return PluginActionResult.DownloadPluginReturnedError;
            }
            catch (BuildResultAccessException)
            {
                EndDownloadSession();
                return PluginActionResult.BuildResultAccessFailed;
            }
            catch (Exception)
            {
                EndDownloadSession();
                return PluginActionResult.PluginInternalError;
            }
            // Succeeded is set before EndDownloadSession so that it reports Finished; with the
            // event just before it, a successful run emits two Finished events.
            session.Succeeded = true;
            OnDownloadProgress(new DownloadProgressEventArgs(session.BuildResult.ApplicationName, DownloadStatus.Finished, 100, "Download succeeded"));
            EndDownloadSession();
            return PluginActionResult.Succeeded;
        }

        #endregion

        #region DownloadProgress

        public event EventHandler<DownloadProgressEventArgs> DownloadProgressed;

        /// <summary>
        /// Without subscribers the event is not raised.
        /// </summary>
        protected void OnDownloadProgress(DownloadProgressEventArgs args)
        {
            if (DownloadProgressed != null)
                DownloadProgressed(this, args);
        }

        /// <summary>
        /// Needs an open session, since the percentage and application name are both taken from it.
        /// </summary>
        private void SessionProgressed(string message)
        {
            int progress = session.Progress();
            OnDownloadProgress(new DownloadProgressEventArgs(session.BuildResult.ApplicationName,
                               DownloadStatus.Downloading, progress, message));
        }
        #endregion

        #endregion

        #endregion

        #region ---------- IApplicationHandlingPlugin Member ----------

        #region Methods
        public string GetApplicationName(string applicationFile)
        {
            // For example "dir/app.x" gives "app".
            return Path.GetFileNameWithoutExtension(applicationFile);
        }

        public string GetDeviceName()
        {
            return targetDevice.Name;
        }
        #endregion

        #region Events

        public ICollection<IApplication> GetLoadedApplications()
        {
            IEnumerable<SmartHiLApplication> apps;
            // During a download the session's view of loaded applications is used, otherwise the
            // device's list; ToArray returns a snapshot.
            if (session != null)
                apps = session.LoadedApplications;
            else apps = targetDevice.Applications;

            return apps.ToArray();
        }

        public IApplication GetLoadedApplication(string buildResultPath)
        {
            IEnumerable<SmartHiLApplication> apps;
            if (session != null)
                apps = session.LoadedApplications;
            else apps = targetDevice.Applications;

            IApplication application = null;
            try
            {
                // The build result is opened only to compare against loaded applications and is
                // disposed right after; an unreadable one gives null, as does no match.
                using (IBuildResult tmpBuildResult = BuildResult.Create(buildResultPath))
                {
                    application = apps.FirstOrDefault(app => tmpBuildResult.Matches(app));
                }
            }
            catch(BuildResultAccessException)
            {
                // ignore a mal formed build result
            }

            return application;
        }

        public bool StartApplication(IApplication application)
        {
            // Only SmartHiLApplication instances whose DeviceId matches this device are passed on;
            // anything else returns false without calling the device.
            var app = application as SmartHiLApplication;
            if (app == null)
                return false;

            if (app.DeviceId != targetDevice.Id)
                return false;

            return targetDevice.StartApplication(app);
        }

        public bool StopApplication(IApplication application)
        {
            var app = application as SmartHiLApplication;
            if (app == null)
                return false;

            if (app.DeviceId != targetDevice.Id)
                return false;

            return targetDevice.StopApplication(app);
        }

        public bool UnloadApplication(IApplication application)
        {
            var app = application as SmartHiLApplication;
            if (app == null)
                return false;

            if (app.DeviceId != targetDevice.Id)
                return false;

            return targetDevice.UnloadApplication(app);
        }

        public event EventHandler<ApplicationEventArgs> ApplicationStateChanged
        {
            // A new handler first receives a Loaded event for each publishable application already
            // on the device, called synchronously inside add, and is then subscribed for later
            // changes.
            add
            {
                foreach (SmartHiLApplication app in this.targetDevice.Applications)
                {
                    if (app.CanPublish)
                        value(this,
                        new ApplicationEventArgs(ApplicationAction.Loaded, app));
                }
                this.ApplicationStateChangedInternal += value;
            }
            remove { this.ApplicationStateChangedInternal -= value; }
        }

        #endregion

        #endregion

        #region ---------- IDisposable Member ----------

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps Dispose(false) from running after the managed
            // cleanup.
            GC.SuppressFinalize(this); //to suppress the finalizer that can act on the object
        }

		protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing; the listener is detached before
            // the device is disposed.
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose all managed resources
                    targetDevice.ApplicationStateChanged -= ApplicationStateEventListener;
                    if (session != null)
                        session.Dispose();

                    targetDevice.Dispose();
                }
            }

            disposed = true;
        }

        #endregion

        #region ApplicationState Event

        private event EventHandler<ApplicationEventArgs> ApplicationStateChangedInternal;

        /// <summary>
        /// Re-raises device events with this plugin as the sender.
        /// </summary>
        private void ApplicationStateEventListener(object sender, ApplicationEventArgs args)
        {
            if (ApplicationStateChangedInternal != null)
                ApplicationStateChangedInternal(this, args);
        }

        #endregion

        #region ---------- Internal Methods ----------
        /// <summary>
        /// Submits an Error via the MessageHandler
        /// </summary>
        /// <param name="msg">MsgInformation</param>
        /// <returns>submitted Message</returns>
        internal static IMessage SubmitMessage(BaseMessage msg)
        {
            // The message is given to a wrapper tagged with this module's numbers; both context
            // and wrapper are disposed before return, and only the context's message is handed
            // back.
            using (MessageWrapper mw = new MessageWrapper(MODULE_MAIN_NR, MODULE_SUB_NR, MODULE_NAME))
            {
                using (IContext context = mw.CreateContext(msg))
                {
                    return context.ContextMessage;
                }
            }
        }

        /// <summary>
        /// Creates a context of Messages.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        internal static IContext CreateContext(BaseMessage msg)
        {
            // The wrapper is disposed on return, while the context is returned to the caller.
            using (MessageWrapper mw = new MessageWrapper(MODULE_MAIN_NR, MODULE_SUB_NR, MODULE_NAME))
            {
                return mw.CreateContext(msg);
            }
        }

        /// <summary>
        /// Culture information for converting numbers and dates into strings
        /// </summary>
        /// <remarks>The culture is determind by the current user interface culture</remarks>
        internal static IFormatProvider Culture
        {
            get
            {
                // Read on every access, so a later change of the thread's UI culture is picked up.
                return CultureInfo.CurrentUICulture;
            }
        }
        #endregion

        #region ---------- private Methods ----------

        /// <summary>
        /// Asks the device for free core ids and returns only the first one; for free cores 2 and 3
        /// the result holds just 2.
        /// </summary>
        private static IEnumerable<UInt32> GetDefaultCoreIds(IHimDeviceHandle deviceHandle)
        {
            // Select the first core that is free for automatic core selection.
            IEnumerable<UInt32> coreIdsFree =
                deviceHandle.ApplicationControl.GetSystemCoreIDs(CoreSelection.Free);

            // Checking for an element first turns an empty list into a DeviceAccessException
            // instead of the InvalidOperationException First would throw; the core list is
            // enumerated twice.
            if (!coreIdsFree.GetEnumerator().MoveNext())
                throw new DeviceAccessException("No free CPU cores available.");

            return new UInt32[] { coreIdsFree.First() };
        }

        private static string GetApplicationCoreMappingFile(string buildResult)
        {

            string appName = Path.GetFileNameWithoutExtension(buildResult);
            string path = Path.GetDirectoryName(buildResult);
            // The directory and base name of the build result are kept and only the extension is
            // replaced.
            return Path.Combine(path, appName + ApplicationCoreMappingFileExtension);
        }

        /// <summary>
        /// Parses one mapping per line, so "ctrl: 0, 2" maps "ctrl" to [0, 2]; text after a second
        /// colon is ignored.
        /// </summary>
        private static IDictionary<string, IList<UInt32>> ParseApplicationCoreMappingFile(string coreMappingFile)
        {
            IDictionary<string, IList<UInt32>> mapping;

            try
            {
                mapping = new Dictionary<string, IList<UInt32>>();

                using (StreamReader stream = new StreamReader(File.Open(coreMappingFile, FileMode.Open, FileAccess.Read)))
                {
                    while (!stream.EndOfStream)
                    {
                        string line = stream.ReadLine();
                        // Blank or whitespace-only lines are skipped rather than parsed.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        string[] parts = line.Split(MappingSplitChar);

                        // Names are trimmed, so the name used in the Download lookup must match
                        // without surrounding spaces.
                        string appName = parts[0].Trim();

                        string[] coreIds = parts[1].Split(CoreSeparatorChar);
                        var corelist = new List<UInt32>(coreIds.Length);
                        foreach (string core in coreIds)
                        {
                            // Non-numeric or negative ids make UInt32.Parse throw, which the catch
                            // below turns into the parsing error.
                            corelist.Add(UInt32.Parse(core.Trim()));
                        }

                        // A repeated application name makes Add throw, as does a line without a
                        // colon when parts[1] is read.
                        mapping.Add(appName, corelist);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parsing error submits a message naming the file, then rethrows as
                // BuildResultAccessException with the original exception inside.
                SubmitMessage(new AcmParsingFailedMsg(coreMappingFile));
                throw new BuildResultAccessException("Error while parsing Application/Core-Mapping file '" + coreMappingFile + "'", ex);
            }

            return mapping;
        }

        #endregion

    }
}
