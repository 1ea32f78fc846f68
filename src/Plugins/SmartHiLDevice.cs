namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    using torneTec.Common.Foundation.BasicDataStructureInterfaces;
    using torneTec.Common.MessageHandler;
    using torneTec.HostCoreServer.DeviceListProvider;
    using torneTec.HostCoreServer.DownloadManagement.Messages;
    using torneTec.HostCoreServer.HardwareDeviceAccess;
    using torneTec.HostCoreServer.HWSystem.Frame;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using torneTec.Common.Foundation.FundamentalTypes;
    using System.Net;
    using ApplicationEventArgs = torneTec.HostCoreServer.DownloadManagement.ApplicationEventArgs;

    /// <summary>
    /// The representation of a SmartHiL device.
    /// </summary>
    /// <remarks>
    /// This class is thread-safe. Its thread-safety is guaranteed by the 
    /// thread-safety of the topmost class <see cref="DownloadPlugin_SmartHiL"/> 
    /// that uses this class.
    /// </remarks>
    /// <seealso cref="System.IDisposable" />
    internal class SmartHiLDevice : IDisposable
    {
        /// <summary>
        /// The identifier of the licence group of the firmware (Real-Time Library).
        /// </summary>
        private const string FirmwareGroupId = "SmartHiL_RTLib";

        /// <summary>
        /// The identifier of the licence group for using more than one core.
        /// </summary>
        private const string CoreGroupId = "SmartHiL_MultiCore";

        /// <summary>
        /// The name of this SmartHiL device.
        /// </summary>
        private string name;

        /// <summary>
        /// The identifier of the device (mac address).
        /// </summary>
        private readonly string deviceId;

        /// <summary>
        /// The string representation of the IP address of the device.
        /// </summary>
        private readonly string ipAddress;

        /// <summary>
        /// The handle for managing the life cycle of the 
        /// <see cref="Hardware.HdlTgtModUsb"/> object in HIM lib. 
        /// </summary>
        private readonly IHybridDeviceHandle hybridDeviceHandle;

        /// <summary>
        /// The composite structure object representing the topology of 
        /// physical modules of the SmartHiL system.
        /// </summary>
        private ITopology topology;

        /// <summary>
        /// The handle for sustentating the access restriction of the 
        /// <see cref="Hardware.HdlTgtModUsb"/> object in HIM lib.
        /// </summary>
        private IHimAccessRestrictionHandle deviceRestrictionHandle;

        /// <summary>
        /// The collection of applications downloaded in the SmartHiL system.
        /// </summary>
        private Dictionary<ulong, SmartHiLApplication> applications;

        /// <summary>
        /// The flag indicating whether <see cref="Dispose()"/> has been called.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The list of synchronization events to be sent when notifying
        /// <see cref="ApplicationStateChanged"/> event listeners.
        /// </summary>
        /// <remarks>
        /// The application events are sent asynchronously.
        /// </remarks>
        private readonly List<Action> syncEventsToBeSent;

        /// <summary>
        /// The private lock for locking on class object of <see cref="DownloadPlugin_SmartHiL"/>.
        /// </summary>
        private readonly object dlmgrLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="SmartHiLDevice"/> class.
        /// </summary>
        /// <param name="dlmgrLock">The <see cref="DownloadPlugin_SmartHiL"/> lock.</param>
        private SmartHiLDevice(object dlmgrLock)
        {
            // The dictionary is replaced wholesale by each initial synchronization.
            this.dlmgrLock = dlmgrLock;
            this.applications = new Dictionary<ulong, SmartHiLApplication>();
            this.syncEventsToBeSent = new List<Action>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmartHiLDevice"/> class.
        /// </summary>
        /// <param name="linkInfo">Represents information about the IP address and subnet mask of the device.</param>
        /// <param name="dlmgrLock">The <see cref="DownloadPlugin_SmartHiL"/> lock.</param>
        private SmartHiLDevice(Ipv4Info linkInfo, object dlmgrLock)
            : this(dlmgrLock)
        {
            this.deviceId = linkInfo.MacAddress;
            // The string form is used only in user messages.
            this.ipAddress = new IPAddress(linkInfo.IpAddress).ToString();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmartHiLDevice"/> class for a
        /// shared device, that is one with a <see cref="torneTec.HostCoreServer.DownloadManagement.SharedDeviceHandle"/>.
        /// </summary>
        /// <param name="deviceLink">The information about the local connection to the device.</param>
        /// <param name="dlmgrLock">The <see cref="DownloadPlugin_SmartHiL"/> lock.</param>
        /// <exception cref="torneTec.HostCoreServer.DownloadManagement.BuildResultAccessException">
        /// Hardware device error.
        /// </exception>
        internal SmartHiLDevice(IDeviceLinkInfo deviceLink, object dlmgrLock)
            : this((Ipv4Info)deviceLink, dlmgrLock)
        {
            // Construct the hybrid device handle.
            this.hybridDeviceHandle = new SharedDeviceHandle(deviceLink);
            // A shared handle subscribes only to connection loss, so it is synchronized just once,
            // below.
            this.hybridDeviceHandle.SystemInaccessible += this.DeviceInaccessibleEventListener;

            // Do an initial synchronization with the target system.
            this.InitialSyncWithTargetSystem();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmartHiLDevice"/> class for a
        /// private device, that is one with a <see cref="torneTec.HostCoreServer.DownloadManagement.PrivateDeviceHandle"/>.
        /// </summary>
        /// <param name="deviceLink">The information about the local connection to the device.</param>
        /// <param name="deviceProvider">The device provider for private device.</param>
        /// <param name="dlmgrLock">The <see cref="DownloadPlugin_SmartHiL"/> lock.</param>
        /// <exception cref="torneTec.HostCoreServer.DownloadManagement.BuildResultAccessException">
        /// Hardware device error.
        /// </exception>
        internal SmartHiLDevice(IDeviceLinkInfo deviceLink, IDeviceProvider deviceProvider, object dlmgrLock) : this((Ipv4Info)deviceLink, dlmgrLock)
        {
            // A private handle also re-synchronizes each time the device becomes accessible again.
            this.hybridDeviceHandle = new PrivateDeviceHandle(deviceLink, deviceProvider);
            this.hybridDeviceHandle.SystemAccessible += this.DeviceAccessibleEventListener;
            this.hybridDeviceHandle.SystemInaccessible += this.DeviceInaccessibleEventListener;

            // Do an initial synchronization with the target system.
            this.InitialSyncWithTargetSystem();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SmartHiLDevice"/> 
        /// class.
        /// </summary>
        ~SmartHiLDevice()
        {
            // The finalizer path releases only the access restriction; managed handles are left
            // alone.
            this.Dispose(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc/>
        protected virtual void Dispose(bool disposing)
        {
            // The body runs once. Note that it does not take dlmgrLock; the state listener checks
            // disposed under that lock instead.
            if (!this.disposed)
            {
                // Release access restrictions.
                if (this.deviceRestrictionHandle != null)
                {
                    // Released on both paths, including the finalizer.
                    this.deviceRestrictionHandle.Dispose();
                }

                // Release managed resources.
                if (disposing)
                {
                    this.hybridDeviceHandle.SystemAccessible -= this.DeviceAccessibleEventListener;
                    this.hybridDeviceHandle.SystemInaccessible -= this.DeviceInaccessibleEventListener;

                    try
                    {
                        // Reading HimDeviceHandle can throw when the device is unreachable.
                        this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.OnApplicationStatusChanged -= this.ApplicationStateEventListener;
                    }
                    catch (DeviceAccessException)
                    {
                        // Access error because the device is not accessible.
                        // Ignore it at this point, because if the device will be
                        // disposed then there is no need to unregister from its events.
                        // This remark is applicable in the case of shared device handle,
                        // but also private device handle without the device provider.
                    }

                    // The handle is disposed only after every subscription to it is removed.
                    this.hybridDeviceHandle.Dispose();
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Listens to <see cref="torneTec.HostCoreServer.DownloadManagement.IHybridDeviceHandle.SystemAccessible"/> event.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event data that contains no event data.</param>
        private void DeviceAccessibleEventListener(object sender, EventArgs e)
        {
            // Taking the plugin lock keeps re-synchronization from interleaving with state events
            // and user operations.
            lock (this.dlmgrLock)
            {
                this.InitialSyncWithTargetSystem();
            }
        }

        /// <summary>
        /// Listens to <see cref="torneTec.HostCoreServer.DownloadManagement.IHybridDeviceHandle.SystemInaccessible"/> event.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event data that contains no event data.</param>
        private void DeviceInaccessibleEventListener(object sender, EventArgs e)
        {
            // On connection loss, every application is dropped and announced as Removed. The
            // device is treated as empty until it is accessible again.
            lock (this.dlmgrLock)
            {
                // Submit a message for notifying that the connection between
                // the host PC and this device has been lost.
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new ConnectionLostMsg(this.Name, this.ipAddress));

                // Unregister from the application state events of the device.
                this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.OnApplicationStatusChanged -= this.ApplicationStateEventListener;

                // Unpublish the applications residing on this device.
                List<SmartHiLApplication> alive_apps = new List<SmartHiLApplication>(this.applications.Values);
                // This loop iterates a copy, because the dictionary is modified inside it.
                foreach (SmartHiLApplication alive_app in alive_apps)
                {
                    // Remove the application from the device entry list
                    // because it is not alive anymore.
                    this.applications.Remove(alive_app.Id);

                    // Reset the state of all application parts.
                    // They will be refreshed later, if the device will be accessible again.
                    foreach (SmartHiLApplication.Part alive_app_part in alive_app.ApplicationParts)
                    {
                        // The default state lets UpdateApplicationPartState accept any transition
                        // once the part is seen again.
                        alive_app_part.State = default(ApplicationState);
                    }

                    // Notify the listeners that the application is lost,
                    // because the device is not accessible anymore.
                    this.SendEvents(new ApplicationEventArgs(ApplicationAction.Removed, alive_app));
                }

                // CheckHardwareCompatibility passes a null topology until the next
                // synchronization.
                this.topology = null;
            }
        }

        /// <summary>
        /// Performs an initial synchronization with the target SmartHiL system.
        /// </summary>
        private void InitialSyncWithTargetSystem()
        {
            // Order matters here. Subscribing before the lookup means changes made while it runs
            // still arrive as events, which wait on dlmgrLock. On failure, the name or topology
            // may already be updated.
            try
            {
                // Read the target system name so that the consumers will
                // use it when calling the property Name.
                this.name = this.hybridDeviceHandle.HimDeviceHandle.ReadCurrentSystemName();

                // Request the topology of the target system.
                this.topology = ((ITopologyGetter)this.hybridDeviceHandle.CommonDeviceHandle.Inventory).HWTopology;

                // Register itself as listener to state changes of the applications
                // known by the SmartHiL target system, by registering the event
                // handler that listens to events from all applications known by the SmartHiL target system.
                this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.OnApplicationStatusChanged += this.ApplicationStateEventListener;

                // Start initial synchronization, because at this point the SmartHiL
                // device came available and the applications may be non-empty,
                // because there may be applications downloaded to this device by
                // other host instances.
                this.InitialSyncApplications();
            }
            catch (DeviceAccessException)
            {
                // Hardware device access error.
                // Submit a message for notifying that the connection to the
                // device has not been establish successfully.
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new ConnectionNotEstablishedMsg(this.Name, this.ipAddress));
            }
        }

        /// <summary>
        /// Applies initial synchronization upon the applications residing
        /// on this device.
        /// </summary>
        private void InitialSyncApplications()
        {
            // Lookup all the applications residing on this device.
            this.applications = this.LookupAllApplications();

            // Mark all applications that can be published as published.
            foreach (SmartHiLApplication application in this.applications.Values)
            {
                // Marked published before the Added events go out, so later changes are sent as
                // Updated.
                if (application.CanPublish)
                {
                    application.Published = true;
                }
            }

            // Invoke the application event listeners, since there may be alive
            // applications downloaded by other instances of host.
            {
                // Find all the alive applications looked up from the SmartHiL system.
                List<SmartHiLApplication> apps = new List<SmartHiLApplication>(this.applications.Values);
                // Only applications that can be published are announced; the others wait for their
                // metadata.
                this.SendEvents(apps.Where(
                                    app => app.CanPublish)
                                .Select(
                                    app => new ApplicationEventArgs(ApplicationAction.Added, app))
                                .ToArray());
            }
        }

        /// <summary>
        /// Gets the applications of the device that are published or can be published.
        /// </summary>
        internal IEnumerable<SmartHiLApplication> Applications
        {
            get
            {
                // Returns a snapshot so callers can enumerate while events change the dictionary.
                return new List<SmartHiLApplication>(from app in this.applications.Values where app.CanPublish || app.Published select app);
            }
        }

        /// <summary>
        /// Occurs when an application state has been changed.
        /// <para></para>
        /// This event is introduced for the purpose of queueing all
        /// the handlers on a single executing thread, the first handler added
        /// will be executed synchronously with the event registration process
        /// if there are downloaded applications; other handlers that are added
        /// later will be invoked in the same executing thread respectively.
        /// </summary>
        private event EventHandler<ApplicationEventArgs> ApplicationStateChangedInternal;

        /// <summary>
        /// Acts as proxy of the <see cref="ApplicationStateChangedInternal"/>.
        /// Occurs when an application state has been changed.
        /// </summary>
        internal event EventHandler<ApplicationEventArgs> ApplicationStateChanged
        {
            // A new subscriber receives an Added event for each existing application. Only the new
            // handler is called for these, not the earlier ones. They are queued and run once, by
            // whichever comes first: the thread-pool flush or the next SendEvents.
            add
            {
                // Iterate through all published applications.
                List<SmartHiLApplication> published_apps = new List<SmartHiLApplication>(this.applications.Values);
                foreach (SmartHiLApplication published_app in published_apps)
                {
                    if (published_app.CanPublish || published_app.Published)
                    {
                        // Each loop iteration captures its own published_app, so each queued call
                        // reports a different application.
                        this.syncEventsToBeSent.Add(() => value(this, new ApplicationEventArgs(ApplicationAction.Added, published_app)));
                    }
                }

                // Send events asynchronously, because of the use of the critical
                // section that might cause a deadlock. This critical section
                // is protecting multi-thread accessing to the communication component,
                // actually the critical section is hosted in the class
                // PrivateDeviceHandle.
                // Note: although the method named Async, it has also synchronized semantic,
                // because it must acquire the lock dlmgrLock.
                this.SendSyncEventsAsynchronously();

                // The handler is added after queueing. The queued calls invoke value directly, so
                // they do not depend on this line.
                this.ApplicationStateChangedInternal += value;
            }

            remove
            {
                this.ApplicationStateChangedInternal -= value;
            }
        }

        /// <summary>
        /// Invokes event listeners asynchronously.
        /// </summary>
        /// <param name="args">The application event arguments.</param>
        private void SendEventAsynchronously(ApplicationEventArgs args)
        {
            // The object overload is used because the thread pool passes its state as object.
            ThreadPool.QueueUserWorkItem(this.SendEvents, args);
        }

        /// <summary>
        /// Invokes synchronization event listeners asynchronously in a separated thread.
        /// </summary>
        private void SendSyncEventsAsynchronously()
        {
            ThreadPool.QueueUserWorkItem(
                args =>
                {
                    this.SendSyncEvents();
                });
        }

        /// <summary>
        /// Invokes event listeners with an event argument passed as object.
        /// </summary>
        /// <param name="o">The application event arguments.</param>
        private void SendEvents(object o)
        {
            // Arguments of any other type are dropped silently.
            ApplicationEventArgs args = o as ApplicationEventArgs;

            if (args != null)
            {
                this.SendEvents(args);   
            }
        }

        /// <summary>
        /// Sends event message to application state listeners.
        /// </summary>
        /// <param name="arguments">The application event arguments.</param>
        private void SendEvents(params ApplicationEventArgs[] arguments)
        {
            EventHandler<ApplicationEventArgs> eventListeners;

            // Do not relax the configuration of the event listeners.
            // Because if another thread makes the configuration change just
            // after (before may work too) the non-null check, an exception
            // will be caused.
            lock (this.dlmgrLock)
            {
                // Send cached events that are asynchronous required firstly.
                this.SendSyncEvents();

                foreach (ApplicationEventArgs argument in arguments)
                {
                    // Cache the event listener list to a local reference
                    // to avoid race condition, since event registration process 
                    // takes place asynchronously in a separated thread with 
                    // calling this method.
                    eventListeners = this.ApplicationStateChangedInternal;
                    // With no subscribers, the event is dropped, not queued.
                    if (argument != null && eventListeners != null)
                    {
                        eventListeners(this, argument);
                    }
                }
            }
        }

        /// <summary>
        /// Sends synchronous event message to application state listeners.
        /// </summary>
        private void SendSyncEvents()
        {
            lock (this.dlmgrLock)
            {
                // Callbacks run under dlmgrLock. Monitor is re-entrant, so calls from SendEvents,
                // which already holds it, proceed.
                this.syncEventsToBeSent.ForEach(
                    callback =>
                    {
                        callback();
                    });

                this.syncEventsToBeSent.Clear();
            }
        }

        /// <summary>
        /// Listens to <see cref="torneTec.HostCoreServer.HardwareDeviceAccess.IHimApplicationControlHandle.OnApplicationStatusChanged"/>.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="args">The event data for application state changes.</param>
        private void ApplicationStateEventListener(object sender, HardwareDeviceAccess.ApplicationEventArgs args)
        {
            // Be sure that the thread handling this event does not
            // leave the plugin in an uncertain state.
            lock (this.dlmgrLock)
            {
                // Device events can arrive after Dispose on the handle's own thread.
                if (this.disposed)
                {
                    // Object has been disposed, thus don't need to do anything.
                    return;
                }

                try
                {
                    // Find the application part by the application part identifier.
                    uint appPartId = args.ApplicationId;

                    // Removed releases the part, and Unknown triggers a full reconciliation with
                    // the device. Any other state is applied to the single part.
                    if (args.ApplicationState == ApplicationState.Removed)
                    {
                        this.ReleaseApplicationPart(appPartId, null);
                    }
                    else if (args.ApplicationState == ApplicationState.Unknown)
                    {
                        this.TryToResolveUnknownChange();
                    }
                    else
                    {
                        this.UpdateApplicationPartState(appPartId, null, args.ApplicationState);
                    }
                }
                catch (DeviceAccessException)
                {
                    // Ignore it because it will be refreshed by the next event
                    // of application state changed.
                }
            }
        }

        /// <summary>
        /// Looks up all application parts from the SmartHiL target system.
        /// </summary>
        /// <returns>Collection of applications.</returns>
        internal Dictionary<ulong, SmartHiLApplication> LookupAllApplications()
        {
            // Builds a fresh set. A part whose query fails after retries is left out entirely.
            Dictionary<ulong, SmartHiLApplication> apps = new Dictionary<ulong, SmartHiLApplication>();

            foreach (var appPartId in this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.GetAll())
            {
                Pair<ApplicationGroupMemberData, ApplicationInfo> appPartData;
                if (this.TryQueryApplicationPartData(
                            appPartId,
                            id => FTuple.Get(this.GetGroupMemberData(id), this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.GetInformation(id)),
                            out appPartData))
                {
                    SmartHiLApplication app;
                    // Parts are grouped by covering group id. The first part seen creates the
                    // application with the group's member count.
                    if (!apps.TryGetValue(appPartData.First.CoveringGroupID, out app))
                    {
                        app = new SmartHiLApplication(
                            appPartData.First.CoveringGroupID,
                            appPartData.First.MembersCount,
                            this.hybridDeviceHandle.HimDeviceHandle);
                        app.DeviceId = this.deviceId;
                        apps.Add(app.Id, app);
                    }

                    SmartHiLApplication.Part appPart = new SmartHiLApplication.Part(appPartId, appPartData.First.MemberIndex, app);
                    // A later part with the same member index replaces the earlier one in the
                    // index map.
                    app[appPartData.First.MemberIndex] = appPart;

                    // A Loaded part with no name gets no metadata, so its application cannot be
                    // published until a later event provides it.
                    if (appPartData.Second.State == ApplicationState.Loaded)
                    {
                        // For a loaded application part, the metadata is only
                        // set up if its name is known.
                        if (!string.IsNullOrEmpty(appPartData.Second.Name))
                        {
                            appPart.SetMetaData(
                                appPartData.Second.Id,
                                appPartData.Second.Name,
                                appPartData.Second.BuildDate,
                                appPartData.Second.GroupName,
                                appPartData.Second.Path);
                        }
                    }
                    else
                    {
                        // In any other state, the metadata is set up as reported.
                        appPart.SetMetaData(
                                appPartData.Second.Id,
                                appPartData.Second.Name,
                                appPartData.Second.BuildDate,
                                appPartData.Second.GroupName,
                                appPartData.Second.Path);
                    }

                    // Assign the application shared state to this corresponding application part.
                    appPart.State = appPartData.Second.State;
                }
            }

            return apps;
        }

        /// <summary>
        /// Tries to resolve the last unknown change when the connection
        /// on an assumption is gone but still valid in a strictly way.
        /// </summary>
        private void TryToResolveUnknownChange()
        {
            // Obtain all application part identifiers from the SmartHiL target system.
            IEnumerable<uint> actual;

            // Reconciles known parts with the device's current list: refresh the parts present in
            // both, discover new ones, release vanished ones.
            Dictionary<uint, SmartHiLApplication.Part> unrefreshedParts;
            IHimDeviceHandle deviceHandle = this.hybridDeviceHandle.HimDeviceHandle;

            // Get actual application parts from the device.
            actual = deviceHandle.ApplicationControl.GetAll();

            // Get the unrefreshed application parts from the device.
            unrefreshedParts = this.applications.Values.SelectMany(app => app.ApplicationParts).ToDictionary(appPart => appPart.RuntimeId, appPart => appPart);

            // Building the dictionary above throws if two known parts share a runtime id. Entries
            // still left in it after this loop were not reported by the device.
            foreach (uint appPartId in actual)
            {
                SmartHiLApplication.Part appPart;
                if (unrefreshedParts.TryGetValue(appPartId, out appPart))
                {
                    // The application part is both known (in the Plugin),
                    // and present (in the SmartHiL).
                    unrefreshedParts.Remove(appPartId);

                    // The referred application part may be unloaded by another
                    // host instance.
                    ApplicationInfo appInfo;
                    // Result 1 means the part disappeared from the device after a failed query.
                    switch (this.TryQueryApplicationPartDataExtended(
                                appPartId,
                                id => deviceHandle.ApplicationControl.GetInformation(id),
                                out appInfo))
                    {
                        // 0: Succeeded without time issue.
                        case 0:

                            // Refresh the application part information that contains
                            // its current state and metadata.
                            if (appPart.State != appInfo.State)
                            {
                                // Passing the application skips the lookup by part id.
                                this.UpdateApplicationPartState(appPartId, appPart.Application, appInfo.State);
                            }

                            break;

                        // 1: Succeeded but probably being removed by another host instance/client.
                        case 1:
                            
                            if (appPart.State != ApplicationState.Removed)
                            {
                                this.ReleaseApplicationPart(appPartId, appPart.Application);
                            }

                            break;

                        // 2: Failed and the connection is inaccessible.
                        case 2:
                            // With the device inaccessible, the part is kept as is;
                            // connection-loss handling deals with it.
                            break;

                        // 3: Failed because of time out.
                        // We want to continue, in order to do further refresh.
                        case 3:
                            // After a timeout, the part is kept and the loop moves on to the other
                            // parts.
                            break;
                    }

                }
                else
                {
                    // The application part is present in the SmartHiL but not
                    // known yet, attempt to discover it.
                    this.UpdateApplicationPartState(appPartId, null, ApplicationState.Unknown);
                }
            }

            // Release all unrefreshed application parts.
            // Normally, all application part ids are refreshed in this phase.
            foreach (var unrefreshedApp in unrefreshedParts)
            {
                // Known parts that the device no longer lists.
                this.ReleaseApplicationPart(unrefreshedApp.Key, unrefreshedApp.Value.Application);
            }
        }

        /// <summary>
        /// Updates the application part state.
        /// </summary>
        /// <param name="appPartId">The application part id.</param>
        /// <param name="app">
        /// If null, the application will be looked up.
        /// <para/>
        /// The application that the application part belongs to.
        /// </param>
        /// <param name="state">The new state.</param>
        private void UpdateApplicationPartState(uint appPartId, SmartHiLApplication app, ApplicationState state)
        {
            // Set only when the group was queried here, and reused below to avoid a second query.
            uint? memberIndex = null;

            // If the application part does not belong to a known application,
            // it fails to find application part in the function call below.
            // If we meet this situation sometime, we look up the application
            // by its part identifier.
            if (app == null && !this.TryGetApplicationByPartId(appPartId, out app))
            {
                // The application has been removed from SmartHiL.
                if (!this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.GetAll().Contains(appPartId))
                {
                    // Doing nothing, because it will be refreshed at the next synchronization adventure.
                    return;
                }

                // Otherwise, we make the application part be discovered.
                // Determine whether the application part belongs to a new application that we are
                // not probably aware of.
                ApplicationGroupMemberData grpMemberData;
                // Reached only for a part id that the device lists but no known application owns.
                if (this.TryQueryApplicationPartData(
                        appPartId,
                        this.GetGroupMemberData,
                        out grpMemberData))
                {
                    // OK, it really belongs to a new and unknown application.
                    memberIndex = grpMemberData.MemberIndex;
                    // Another member of the same group may already be known. Otherwise a new
                    // application is created, and it is registered further down.
                    if (!this.applications.TryGetValue(grpMemberData.CoveringGroupID, out app))
                    {
                        // OK, it really belongs to a new application.
                        app = new SmartHiLApplication(
                                    grpMemberData.CoveringGroupID,
                                    grpMemberData.MembersCount,
                                    this.hybridDeviceHandle.HimDeviceHandle);
                        app.DeviceId = this.deviceId;
                    }
                }
                else
                {
                    // else, it fails to query (probably invalid application part identifier),
                    // but it will be refreshed at the next synchronization adventure.
                    return;
                }
            }

            // The state determined from the device, used when the given state is unknown.
            ApplicationState determinedState = ApplicationState.Unknown;

            SmartHiLApplication.Part appPart;
            // The part is new to this application: query its info, build it, then store it.
            if (!app.TryGetApplicationPart(appPartId, out appPart))
            {
                ApplicationInfo appInfo;
                if (!this.TryQueryApplicationPartData(
                                appPartId,
                                id => this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.GetInformation(id),
                                out appInfo))
                {
                    return;
                }

                // This application part is either unknown or has been known and
                // is unloaded by other host instance/client.
                // a) If the former case, update the application part state.
                // b) If the latter case, the event can be ignored.
                if (!memberIndex.HasValue)
                {
                    // The group data was not queried above because the application was passed in
                    // or already owned another part.
                    ApplicationGroupMemberData grpMemberData;
                    if (this.TryQueryApplicationPartData(
                        appPartId,
                        this.GetGroupMemberData,
                        out grpMemberData))
                    {
                        memberIndex = grpMemberData.MemberIndex;
                    }
                    else
                    {
                        // The false case is directly returned in the case to query
                        // for the first time.
                        return;
                    }
                }

                // A part only gets metadata when the device reports a name.
                appPart = new SmartHiLApplication.Part(appPartId, memberIndex.Value, app);

                // Update the metadata of the application and the state of the application part.
                if (!appPart.HasMetaData)
                {
                    // The metadata of the appliation is unknown.
                    if (!string.IsNullOrEmpty(appInfo.Name))
                    {
                        appPart.SetMetaData(
                                appInfo.Id,
                                appInfo.Name,
                                appInfo.BuildDate,
                                appInfo.GroupName,
                                appInfo.Path);
                    }
                }

                // Used only when the requested state is Unknown.
                determinedState = appInfo.State;

                app[memberIndex.Value] = appPart;
            }
            else if (!appPart.HasMetaData)
            {
                // The metadata of the appliation is unknown.
                ApplicationInfo appInfo;
                if (this.TryQueryApplicationPartData(
                                appPartId,
                                id => this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.GetInformation(id),
                                out appInfo))
                {
                    if (!string.IsNullOrEmpty(appInfo.Name))
                    {
                        appPart.SetMetaData(
                                appInfo.Id,
                                appInfo.Name,
                                appInfo.BuildDate,
                                appInfo.GroupName,
                                appInfo.Path);

                        // The device state is taken only together with the metadata.
                        determinedState = appInfo.State;
                    }
                }
            }

            // The application is registered only after its part is in place.
            if (!this.applications.ContainsKey(app.Id))
            {
                this.applications.Add(app.Id, app);
            }

            // Stale Loaded and Inactive events are ignored unless the part is still at its default
            // state. Inactive is also accepted from Loaded.
            if (state == ApplicationState.Loaded && appPart.State != default(ApplicationState))
            {
                // An inactive or running application part will never be loaded.
            }
            else if (state == ApplicationState.Inactive && appPart.State != default(ApplicationState) && appPart.State != ApplicationState.Loaded)
            {
                // A running application part will never be inactive.
            }
            else
            {
                // Update the application part state; an unknown state is replaced
                // by the state determined from the device.
                if (state != appPart.State)
                {
                    // An Unknown request takes the device's state. For example, a request of
                    // Unknown on a Loaded part that the device reports as Running sets Running.
                    appPart.State = state != ApplicationState.Unknown ? state : determinedState;

                    // Notify all application event listeners about the changes.
                    if (app.Published)
                    {
                        // Updated.
                        this.SendEvents(new ApplicationEventArgs(ApplicationAction.Updated, app));
                    }
                    else if (app.CanPublish)
                    {
                        // Added.
                        app.Published = true;
                        // The first change that makes the application complete announces it once
                        // as Added; later changes send Updated.
                        this.SendEvents(new ApplicationEventArgs(ApplicationAction.Added, app));
                    }

                    // Looking for removed case is not necessary.
                }
            }
        }

        /// <summary>
        /// Releases the application part and let its state change to "Removed".
        /// </summary>
        /// <param name="appPartId">The application part id.</param>
        /// <param name="app">
        /// If null, the application will be looked up.
        /// <para/>
        /// The application that the application part belongs to.
        /// </param>
        private void ReleaseApplicationPart(uint appPartId, SmartHiLApplication app)
        {
            // Find the application by the application part identifier.
            if (app != null || this.TryGetApplicationByPartId(appPartId, out app))
            {
                // Update the application part.
                SmartHiLApplication.Part appPart;
                // Precondition: the part belongs to app. Otherwise appPart is null here.
                app.TryGetApplicationPart(appPartId, out appPart);

                // Set before IsAlive is read, so this part is counted in its new state.
                appPart.State = ApplicationState.Removed;
                if (!app.IsAlive)
                {
                    // The application is forgotten once no part is alive.
                    this.applications.Remove(app.Id);
                }

                // Unpublished applications are removed without any event.
                if (app.Published)
                {
                    // Notify all application event listeners about the changes.
                    if (app.IsAlive)
                    {
                        this.SendEvents(new ApplicationEventArgs(ApplicationAction.Updated, app));
                    }
                    else
                    {
                        this.SendEvents(new ApplicationEventArgs(ApplicationAction.Removed, app));
                    }
                }
            }
        }

        /// <summary>
        /// Tries to query the application part data.
        /// </summary>
        /// <typeparam name="T">
        /// The type of data which is queried about the application part.
        /// </typeparam>
        /// <param name="appPartId">The application part id.</param>
        /// <param name="f_query">The delegate function for querying data.</param>
        /// <param name="data">
        /// If true, the data.
        /// <para/>
        /// The application part data that is written.
        /// </param>
        /// <returns>
        /// True if it succeeds, false if it fails.
        /// </returns>
        private bool TryQueryApplicationPartData<T>(uint appPartId, Func<uint, T> f_query, out T data)
        {
            // Only result 0 counts as success; data is default otherwise.
            return TryQueryApplicationPartDataExtended(appPartId, f_query, out data) == 0;
        }

        /// <summary>
        /// Tries to query the application part data.
        /// </summary>
        /// <typeparam name="T">
        /// The type of data which is queried about the application part.
        /// </typeparam>
        /// <param name="appPartId">The application part id.</param>
        /// <param name="f_query">The delegate function for querying data.</param>
        /// <param name="data">
        /// If intermediate state is true, the data.
        /// <para/>
        /// The application part data that is written.
        /// </param>
        /// <returns>
        /// Returns 0, if it succeeds without time issue.
        /// <para/>
        /// Returns 1, if it succeeds but not safe somehow, probably being removed by another host instance/client.
        /// <para/>
        /// Returns 2, if it fails and the connection is inaccessible.
        /// <para/>
        /// Returns 3, if it fails because of time out.
        /// </returns>
        private byte TryQueryApplicationPartDataExtended<T>(uint appPartId, Func<uint, T> f_query, out T data)
        {
            // At most three query attempts. Example: attempt 1 fails (failures becomes 1), attempt
            // 2 fails (failures becomes 2), attempt 3 fails and returns 3. Before each retry, the
            // part's presence is checked.
            data = default(T);
            int failures = 0;
            while (true)
            {
                // A DeviceAccessException from the presence check is handled the same way as a
                // failed query.
                try
                {
                    if (failures > 0)
                    {
                        // After a failed attempt, check whether the application part has just been
                        // removed so that we can avoid unnecessary further effort.
                        if (!this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.GetAll().Contains(appPartId))
                        {
                            return 1;
                        }
                    }

                    data = f_query(appPartId);
                    return 0;
                }
                catch (DeviceAccessException)
                {
                    // Once the device is inaccessible, the method gives up at once without
                    // retrying.
                    if (!this.hybridDeviceHandle.HimDeviceHandle.Accessible)
                    {
                        return 2;
                    }

                    if (failures > 1)
                    {
                        return 3;
                    }

                    failures++;
                }
            }
        }

        /// <summary>
        /// Gets the application part member index.
        /// </summary>
        /// <param name="applicationPartId">
        /// The application part id.
        /// </param>
        /// <returns>
        /// The application part member index.
        /// </returns>
        private ApplicationGroupMemberData GetGroupMemberData(uint applicationPartId)
        {
            return GetGroupMemberData(this.hybridDeviceHandle.HimDeviceHandle, applicationPartId);
        }

        /// <summary>
        /// Gets the application part member index.
        /// </summary>
        /// <param name="deviceHandle">The device handle.</param>
        /// <param name="applicationPartId">
        /// The application part id.
        /// </param>
        /// <returns>
        /// The application part member index.
        /// </returns>
        internal static ApplicationGroupMemberData GetGroupMemberData(IHimDeviceHandle deviceHandle, uint applicationPartId)
        {
            // A covering group id of 0 means the part stands alone, so its own runtime id becomes
            // the group id. For example, part 17 becomes group 17.
            ApplicationGroupMemberData data = deviceHandle.ApplicationControl.GetGroupMemberData(applicationPartId);
            if (data.CoveringGroupID == 0)
            {
                data.CoveringGroupID = applicationPartId;
            }

            return data;
        }

        /// <summary>
        /// Tries to get the application by application part id.
        /// </summary>
        /// <param name="appPartId">The application part id.</param>
        /// <param name="application">
        /// True if an application is found in the sense of
        /// <see cref="SmartHiLApplication.Part.RuntimeId"/>,
        /// otherwise is null.
        /// <para/>
        /// The application.
        /// </param>
        /// <returns>
        /// True if it succeeds, false if it fails.
        /// </returns>
        private bool TryGetApplicationByPartId(uint appPartId, out SmartHiLApplication application)
        {
            // A linear scan over all applications; the first match wins.
            application = null;

            // Find the application by the application part identifier.
            SmartHiLApplication.Part appPart;
            foreach (SmartHiLApplication app in this.applications.Values)
            {
                if (app.TryGetApplicationPart(appPartId, out appPart))
                {
                    application = app;
                    break;
                }
            }

            return application != null;
        }

        /// <summary>
        /// Checks whether the device (SmartHil module) topology is compared successfully with
        /// the build result.
        /// </summary>
        /// <param name="buildResult">The build result passed to the plugin.</param>
        /// <returns>If or not the build result is compatible with the local hardware target device (SmartHil).</returns>
        internal CompatibilityCheckResult CheckHardwareCompatibility(IBuildResult buildResult, ITopologyComparer comparer)
        {
            // The topology is null after connection loss or a failed synchronization.
            return buildResult.CheckHardwareCompatibility(this.hybridDeviceHandle.HimDeviceHandle, this.topology, comparer);
        }

        /// <summary>
        /// Downloads the specified build result to the SmartHiL device.
        /// </summary>
        /// <param name="buildResult">The build result to be downloaded.</param>
        /// <param name="steerer">Determines if the downloaded application should be started of not.</param>
        /// <param name="app">
        /// True if it succeeds, otherwise false.
        /// <para/>
        /// The application.
        /// </param>
        internal bool Download(IBuildResult buildResult, ISteerer steerer, out SmartHiLApplication app)
        {
            app = null;

            // Whether the downloaded application should be started after the download is completed.
            bool autostart = steerer.Query<bool>(DownloadPlugin_SmartHiL.SteererCommand.AutoStartQuery);

            try
            {
                // On success, buildResult creates app; false leaves app null.
                if (!buildResult.Download(this.hybridDeviceHandle.HimDeviceHandle, steerer, out app))
                {
                    return false;
                }

                // The number of successfully started application parts.
                int startedParts = 0;

                // Acquire temporarily an application access restriction.
                using (ApplicationRestrictionHandle restrictionHandle = new ApplicationRestrictionHandle(this.hybridDeviceHandle.HimDeviceHandle, from appPart in app.ApplicationParts select appPart.RuntimeId))
                {
                    // If the restriction is refused, nothing is started or stopped. All parts are
                    // then marked Stopped and the download still succeeds.
                    if (restrictionHandle.Granted(HimAccessRestrictionLevelAp.Control))
                    {
                        foreach (uint appPartId in from appPart in app.ApplicationParts select appPart.RuntimeId)
                        {
                            if (autostart)
                            {
                                ApplicationState appState = this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.Start1(appPartId, restrictionHandle.GetHandle(appPartId));

                                // Starting stops at the first part that fails, and later parts
                                // stay unstarted.
                                if (appState != ApplicationState.Running)
                                {
                                    // Failed to start.
                                    break;
                                }

                                startedParts++;
                            }
                            else
                            {
                                this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.Stop(appPartId, restrictionHandle.GetHandle(appPartId));
                            }
                        }
                    }
                }

                int partNumber = 1;
                foreach (SmartHiLApplication.Part appPart in app.ApplicationParts)
                {
                    // Parts started form a prefix in member-index order. For example, 3 parts with
                    // 2 started gives Running, Running, Stopped. Both loops enumerate
                    // ApplicationParts in the same order.
                    appPart.State = startedParts >= partNumber ? ApplicationState.Running : ApplicationState.Stopped;
                    ++partNumber;
                }

                // DeviceId is write-once. If it is already set, the exception ends in the generic
                // catch and the method returns false.
                app.DeviceId = this.deviceId;

                // Make it visible to all event listeners.
                app.Published = true;

                // Cache this newly downloaded application and notify all
                // application event listeners.
                this.applications.Add(app.Id, app);

                // The private lock dlmgrLock should be carefully avoided here,
                // because this method is called by the main thread where the lock has been acquired.
                // The event is sent asynchronously and will not be sent until the download
                // operation finishes and the lock of the plugin is released.
                this.SendEventAsynchronously(new ApplicationEventArgs(ApplicationAction.Added, app));
            }
            catch (DeviceAccessException)
            {
                // Hardware device access error.
                return false;
            }
            catch (BuildResultAccessException)
            {
                // Build result access excpetion.
                return false;
            }
            catch (Exception)
            {
                // Unknown error.
                return false;
            }

            // On success, app is non-null here. A partial start is reported as stopped.
            if (autostart && app.ApplicationParts.All(appPart => appPart.State == ApplicationState.Running))
            {
                // Submit a message for notifying that the application has been
                // downloaded and started on the SmartHiL device.
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new ApplStartedMsg(buildResult.ApplicationName, this.deviceId));
            }
            else
            {
                // Submit a message for notifying that the application has been
                // downloaded successfully on the SmartHiL device.
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new ApplStoppedMsg(buildResult.ApplicationName, this.deviceId));
            }

            return true;
        }

        /// <summary>
        /// Starts the specified application in the SmartHiL device.
        /// </summary>
        /// <param name="application">The application to be started.</param>
        /// <returns>If or not the operation has been executed.</returns>
        internal bool StartApplication(SmartHiLApplication application)
        {
            try
            {
                bool changedSth = false;
                // Start and stop need only Monitor level; unloading needs Control.
                bool res = this.DoApplicationOperation(
                                        application,
                                        HimAccessRestrictionLevelAp.Monitor,
                                        (appPart, restrictionHandle) =>
                                        {
                                            ApplicationState newState = this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.Start1(appPart.RuntimeId, restrictionHandle);
                                            appPart.State = newState;
                                            // Set even when the start fails, so an Updated event
                                            // reports the partial result.
                                            changedSth = true;

                                            // Returning false keeps later parts from being
                                            // started.
                                            if (newState != ApplicationState.Running)
                                            {
                                                // Failed to start.
                                                return false;
                                            }

                                            return true;
                                        });
                if (changedSth)
                {
                    // The private lock dlmgrLock should be carefully avoided here,
                    // because this method is called by the main thread where the lock has been acquired.
                    this.SendEventAsynchronously(new ApplicationEventArgs(ApplicationAction.Updated, application));
                }

                return res;
            }
            catch (DeviceAccessException)
            {
                // Submit a message for notifying that the operation has not been
                // completed successfully due to hardware device access error.
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new ApplStartFailedMsg(application.Name, this.Name));

                return false;
            }
        }

        /// <summary>
        /// Stops the specified application in the SmartHiL device.
        /// </summary>
        /// <param name="application">The application to be stopped.</param>
        /// <returns>If or not the operation has been executed.</returns>
        internal bool StopApplication(SmartHiLApplication application)
        {
            try
            {
                bool changedSth = false;
                bool res = this.DoApplicationOperation(
                                        application,
                                        HimAccessRestrictionLevelAp.Monitor,
                                        (appPart, restrictionHandle) =>
                                        {
                                            this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.Stop(appPart.RuntimeId, restrictionHandle);
                                            // The stopped state is recorded locally without
                                            // reading it back from the device.
                                            appPart.State = ApplicationState.Stopped;
                                            changedSth = true;
                                            return true;
                                        });

                if (changedSth)
                {
                    // The private lock dlmgrLock should be carefully avoided here,
                    // because this method is called by the main thread where the lock has been acquired.
                    this.SendEventAsynchronously(new ApplicationEventArgs(ApplicationAction.Updated, application));
                }

                return res;
            }
            catch (DeviceAccessException)
            {
                // Submit a message for notifying that the operation has not been
                // completed successfully due to hardware device access error.
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new ApplStopFailedMsg(application.Name, this.Name));

                return false;
            }
        }

        /// <summary>
        /// Unloads the specified application in the SmartHiL device.
        /// </summary>
        /// <param name="application">The application to be unloaded.</param>
        /// <returns>If or not the operation has been executed.</returns>
        internal bool UnloadApplication(SmartHiLApplication application)
        {
            try
            {
                bool changedSth = false;
                bool res = this.DoApplicationOperation(
                                        application,
                                        HimAccessRestrictionLevelAp.Control,
                                        (appPart, restrictionHandle) =>
                                        {
                                            this.hybridDeviceHandle.HimDeviceHandle.ApplicationControl.Unload(appPart.RuntimeId, restrictionHandle);
                                            appPart.State = ApplicationState.Removed;
                                            changedSth = true;
                                            return true;
                                        });

                if (changedSth)
                {
                    // The application is forgotten only when the operation ran.
                    if (res)
                    {
                        this.applications.Remove(application.Id);
                    }

                    // The private lock dlmgrLock should be carefully avoided here,
                    // because this method is called by the main thread where the lock has been acquired.
                    this.SendEventAsynchronously(
                            res
                            ? new ApplicationEventArgs(ApplicationAction.Removed, application)
                            : new ApplicationEventArgs(ApplicationAction.Updated, application));
                }

                return res;
            }
            catch (DeviceAccessException)
            {
                // Submit a message for notifying that the operation has not been
                // completed successfully due to hardware device access error.
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new ApplUnloadFailedMsg(application.Name, this.Name));

                return false;
            }
        }

        /// <summary>
        /// Does an application operation on the target device with escalated access permission.
        /// </summary>
        /// <param name="app">The application that the operation is to be applied to.</param>
        /// <param name="restrictionLevel">The level of application access restriction.</param>
        /// <param name="f">The application operation.</param>
        /// <returns>If or not the operation has been executed.</returns>
        private bool DoApplicationOperation(SmartHiLApplication app, HimAccessRestrictionLevelAp restrictionLevel, Func<SmartHiLApplication.Part, IHimAccessRestrictionHandle, bool> f)
        {
            // The application restriction is held only for this call.
            using (ApplicationRestrictionHandle applicationRestriction = new ApplicationRestrictionHandle(this.hybridDeviceHandle.HimDeviceHandle, app))
            {
                if (!applicationRestriction.Granted(restrictionLevel))
                {
                    DownloadPlugin_SmartHiL.SubmitMessage(
                        new AcquireApplRestrictionFailedMsg(app.Name, this.Name));

                    return false;
                }

                foreach (SmartHiLApplication.Part appPart in app.ApplicationParts)
                {
                    if (!f(appPart, applicationRestriction.GetHandle(appPart.RuntimeId)))
                    {
                        break;
                    }
                }

                // True even when f stopped early; false only when the restriction was refused.
                return true;
            }
        }

        /// <summary>
        /// Acquires the device access restriction to all device level operations.
        /// </summary>
        internal bool AcquireAccessRestrictions()
        {
            // Idempotent: a held handle is kept until ReleaseAccessRestrictions or Dispose.
            if (this.deviceRestrictionHandle == null)
            {
                this.deviceRestrictionHandle = this.hybridDeviceHandle.HimDeviceHandle.CreateAccessRestrictionHandle();
                if (!this.deviceRestrictionHandle.SetLevel(HimAccessRestrictionLevelCn.Control))
                {
                    DownloadPlugin_SmartHiL.SubmitMessage(
                        new AcquireCNRestrictionFailedMsg(this.Name));

                    // The handle is dropped so the next call tries again from scratch.
                    this.ReleaseAccessRestrictions();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Releases the device access restriction to all device level operations.
        /// </summary>
        internal void ReleaseAccessRestrictions()
        {
            if (this.deviceRestrictionHandle != null)
            {
                this.deviceRestrictionHandle.Dispose();
                this.deviceRestrictionHandle = null;
            }
        }

        /// <summary>
        /// Gets the identifier (mac address) of the device.
        /// </summary>
        internal string Id
        {
            get
            {
                return this.deviceId;
            }
        }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        internal string Name
        {
            get
            {
                // Read the name of the target system from the device handle directly.
                try
                {
                    // Read from the device at each access. The last good name is kept when reading
                    // fails.
                    if (this.hybridDeviceHandle.HimDeviceHandle != null)
                    {
                        this.name = this.hybridDeviceHandle.HimDeviceHandle.ReadCurrentSystemName();
                    }
                }
                catch (DeviceAccessException)
                {
                    // Ignore this kind of access error.
                }

                // Fall back to the device identifier when the name is unknown.
                if (this.name == null)
                {
                    // Falls back to the MAC-based id when the name was never read.
                    return this.deviceId;
                }

                return this.name;
            }
        }

        /// <summary>
        /// Gets the hil.manager handle of the SmartHiL device.
        /// </summary>
        internal IHimDeviceHandle Handle
        {
            get
            {
                return this.hybridDeviceHandle.HimDeviceHandle;
            }
        }

        /// <summary>
        /// Gets the licence group of the firmware (Real-Time Library).
        /// </summary>
        /// <param name="disposedAction">The action called when the group is disposed.</param>
        /// <returns>The licence group.</returns>
        internal IDisposable GetFirmwareGroup(Action disposedAction)
        {
            return this.GetInfoGroup(() => FirmwareGroupId, disposedAction);
        }

        /// <summary>
        /// Gets the licence group for using more than one core.
        /// </summary>
        /// <param name="disposedAction">The action called when the group is disposed.</param>
        /// <returns>The licence group.</returns>
        internal IDisposable GetCoreGroup(Action disposedAction)
        {
            return this.GetInfoGroup(() => CoreGroupId, disposedAction);
        }

        /// <summary>
        /// Gets the information group according to certain condition.
        /// </summary>
        /// <param name="getGroupId">The delegate function for getting the group identifier.</param>
        /// <param name="disposedAction">The disposed action for an executable group.</param>
        /// <returns>The information group acquired.</returns>
        private IDisposable GetInfoGroup(Func<string> getGroupId, Action disposedAction)
        {
            // A null or empty id yields a group without an identifier.
            string groupId = getGroupId();
            if (!string.IsNullOrEmpty(groupId))
            {
                return
                    LManager.Group(
                        disposedGroup =>
                        {
                            disposedAction();
                        },
                    groupId);
            }

            // Otherwise, return a group without an identifier.
            return
                LManager.Group(
                    disposedGroup =>
                    {
                        disposedAction();
                    });
        }
    }
}
