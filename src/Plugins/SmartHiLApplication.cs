/*
 * Represents an application on a device as a set of parts, each known both by its runtime id and
 * by its index. The indexer stores a part in two dictionaries, one keyed by index and one by
 * runtime id. Name, PreDownloadFilePath and BuildDate come from part metadata set through
 * Part.SetMetaData. The overall simulation state is known only when all parts map to the same
 * state. CanPublish becomes true once the expected number of parts are present and all carry
 * metadata. Contexts asks the device handle for the first part's information and builds a fixed
 * display tree. Applications are equal by id alone, and parts by runtime id alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins {

    using HardwareDeviceAccess;
    using System.Globalization;
    using System.Threading;

    internal class SmartHiLApplication
        :
        IApplication,
        IAdapterPlugin
    {
        #region Part

        internal class Part 
            :
            IApplicationPart 
        {
            #region Construction

            /// <summary>
            /// A new part starts with state Unknown and no metadata until SetMetaData is called.
            /// </summary>
            internal Part(uint runtimeId, uint index, SmartHiLApplication application) {
                this.runtimeId = runtimeId;
                this.index = index;
                this.application = application;
                this.state = ApplicationState.Unknown;
            }

            #endregion

            #region Public interface

            /// <summary>
            /// Overwrites all metadata fields at once and marks the part as having metadata, which
            /// Name, PreDownloadFilePath and CanPublish rely on.
            /// </summary>
            internal void SetMetaData(
                string id,
                string name,
                DateTime buildDate,
                string groupName,
                string groupPath
            ) {
                this.id = id;
                this.name = name;
                this.buildDate = buildDate;
                this.groupName = groupName;
                this.groupPath = groupPath;
                this.hasMetaData = true;
            }

            #endregion

            #region IApplicationPart

            object IApplicationPart.LowLevelId { get { return runtimeId; } }

            public string Name { get { return name; } }

            #endregion

            #region Internal interface

            internal uint RuntimeId { get { return runtimeId; } }
            internal bool HasMetaData { get { return hasMetaData; } }
            internal string Id { get { return id; } }
            internal DateTime BuildDate { get { return buildDate; } }
            internal uint Index { get { return index; } }
            internal string GroupName { get { return groupName; } }
            internal string GroupPath { get { return groupPath; } }

            /// <summary>
            /// Set from outside this class. GetSimulationState maps it, and IsAlive reads it.
            /// </summary>
            internal ApplicationState State { get { return state; } set { state = value; } }

            internal SmartHiLApplication Application { get { return application; } } 

            #endregion

            #region Public overrides

            /// <summary>
            /// Only runtimeId is compared; index, application and metadata are ignored.
            /// </summary>
            public override bool Equals(object obj) {
                Part part = obj as Part;
                if (object.ReferenceEquals(part, null)) {
                    return false;
                }

                return runtimeId == part.runtimeId;
            }

            public override int GetHashCode() {
                return runtimeId.GetHashCode();
            }

            /// <summary>
            /// Two nulls compare equal. A null left side with a non-null right side is unequal.
            /// Otherwise Equals decides, and it returns false for a null right side.
            /// </summary>
            public static bool operator == (Part part1, Part part2) {
                if (object.ReferenceEquals(part1, part2)) {
                    return true;
                }

                if (object.ReferenceEquals(part1, null)) {
                    return false;
                }

                return part1.Equals(part2);
            }

            /// <summary>
            /// Gives the exact opposite of the == operator in every case.
            /// </summary>
            public static bool operator != (Part part1, Part part2) {
                if (object.ReferenceEquals(part1, part2)) {
                    return false;
                }

                if (object.ReferenceEquals(part1, null)) {
                    return true;
                }

                return !part1.Equals(part2);
            }

            #endregion

            #region Fields

            readonly private uint runtimeId;
            readonly private uint index;
            readonly private SmartHiLApplication application;
            private string id;
            private string name;
            private DateTime buildDate;
            private string groupName;
            private string groupPath;
            private bool hasMetaData;
            private ApplicationState state;

            #endregion
        }

        #endregion

        #region Private variables

        readonly private ulong id;
        private string deviceId;
        private string name;
        private string hostPath;
        /// <summary>
        /// The number of parts the application is expected to have; CanPublish compares the parts
        /// actually present against it.
        /// </summary>
        readonly private uint partsCount;

        private bool published;

        /// <summary>
        /// Both maps are written together by the indexer setter. ApplicationParts and the derived
        /// properties read partsByIndex, while TryGetApplicationPart reads partsById.
        /// </summary>
        readonly private Dictionary<uint, Part> partsByIndex = new Dictionary<uint, Part>();
        readonly private Dictionary<uint, Part> partsById = new Dictionary<uint, Part>();

        readonly private IHimDeviceHandle handle;

        private EventHandler refreshDisplay;
        #endregion

        /// <summary>
        /// Parts are not created here; they are assigned later through the indexer.
        /// </summary>
        internal SmartHiLApplication(ulong id, uint partsCount, IHimDeviceHandle handle) {
            this.id = id;
            this.partsCount = partsCount;
            this.handle = handle;
        }

        #region Private methods

        /// <summary>
        /// Loaded maps to Loaded, Initialized to Stopped and Started to Running. Every other state,
        /// NotLoaded included, maps to Unknown.
        /// </summary>
        private static SimulationState GetSimulationState(ApplicationState applState) {
            switch (applState) {
                case ApplicationState.Loaded:
                    return SimulationState.Loaded;

                case ApplicationState.Initialized:
                    return SimulationState.Stopped;

                case ApplicationState.Started:
                    return SimulationState.Running;

                default:
                    return SimulationState.Unknown;
            }
        }
        #endregion

        #region IApplication

        public string Name {
            get {
                // Taken from the first part with metadata, in dictionary order rather than index
                // order, and then cached. If no part has metadata yet, null is returned and the
                // next access searches again.
                if (this.name == null) {
                    foreach (Part part in this.partsByIndex.Values) {
                        if (part.HasMetaData) {
                            this.name = part.GroupName;
                            break;
                        }
                    }
                }
                return this.name;
            }
        }

        public DateTime BuildDate {
            get {
                // Starts at DateTime.MinValue and keeps the latest part build date. With no parts,
                // or no later dates, MinValue is returned.
                DateTime date = new DateTime();
                foreach (Part part in this.partsByIndex.Values) {
                    if (part.BuildDate.CompareTo(date) > 0) {
                        date = part.BuildDate;
                    }
                }
                return date;
            }
        }

        public string PreDownloadFilePath {
            get {
                // Filled the same way as Name, but from GroupPath.
                if (this.hostPath == null) {
                    foreach (Part part in this.partsByIndex.Values) {
                        if (part.HasMetaData) {
                            this.hostPath = part.GroupPath;
                            break;
                        }
                    }
                }
                return this.hostPath;
            }
        }

        SimulationState IApplication.State {
            get {
                // For example, parts Started and Started give Running, while Started and
                // Initialized give Unknown. No parts also gives Unknown.
                SimulationState simState = SimulationState.Unknown;
                if (this.partsByIndex.Count > 0) {
                    simState = GetSimulationState(this.partsByIndex.Values.First().State);
                    foreach (Part part in this.partsByIndex.Values) {
                        if (simState != GetSimulationState(part.State)) {
                            simState = SimulationState.Unknown;
                            break;
                        }
                    }
                }
                return simState;
            }
        }

        object IApplication.LowLevelId { get { return this.id; } }

        #region DisplayDictionary

        public IDictionary<string, IConsistentElement> Contexts {
            get {
                // The build and load dates are formatted with the current thread's culture.
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                Part firstAppPart = this.ApplicationParts.FirstOrDefault();
                // The information comes from the part with the lowest index, and the tree below is
                // rebuilt on every access.
                ApplicationInfo info = this.handle.ApplicationControl.GetInformation(firstAppPart.RuntimeId);

                var display = new Dictionary<string, IConsistentElement>
                {
                    {Application, 
                        new ConsistentNode(Application)
                        {
                            new ReadOnlyValue(ApplicationName, string.Empty, info.Name ?? string.Empty),
                            new ReadOnlyValue(ApplicationPath, String.Empty, info.Path ?? string.Empty),
                            new ReadOnlyValue(BuildDateKey, String.Empty, info.BuildDate.ToString(culture)),
                            new ReadOnlyValue(LoadDate, String.Empty, info.LoadDate.ToString(culture)),
                            new ConsistentNode(MetaInformation) {
                                new ConsistentNode(Translator) {
                                    new ReadOnlyValue(TranslationDomain, String.Empty, HilApplication)
                                },
                                new ConsistentNode(ResourceFiles) {
                                    new ReadOnlyValue(ResourceFile, String.Empty, TypeATopology)
                                }
                            }
                        }
                    }
                };
                return display;
            }
        }

        public string DisplayContext {
            get {
                return String.Empty;
            }
        }

        public IEnumerable<LayoutStruct> Layouts {
            get {
                // Produces one layout, tied to the top-level "Application" node.
                yield return new LayoutStruct("Application.layout", Application);
            }
        }

        /// <summary>
        /// These configuration and visibility notifications have no effect on this type.
        /// </summary>
        public void OnConfigurationStatusChanged(ConfigurationStatus status) {
            return;
        }

        public void OnPropertyHide(IWorkingValue workingValue) {
            return;
        }

        public void OnPropertyShow(IWorkingValue workingValue) {
            return;
        }

        public string PreSelectionId {
            get {
                return String.Empty;
            }
        }

        public event EventHandler RefreshDisplay {
            // Subscribers are combined into refreshDisplay. Removing a handler that was never
            // added leaves the list as it is.
            add { this.refreshDisplay = (EventHandler)Delegate.Combine(this.refreshDisplay, value); }
            remove { this.refreshDisplay = (EventHandler)Delegate.Remove(this.refreshDisplay, value); }
        }

        /// <summary>
        /// Always succeeds, giving an empty id whatever item is selected.
        /// </summary>
        public bool TryGetPreSelectionId(object selectedItem, out string preSelectionId) {
            preSelectionId = String.Empty;
            return true;
        }
        #endregion

        /// <summary>
        /// The getter returns null for an unknown index. The setter writes the part under its index
        /// and under its runtime id.
        /// </summary>
        internal Part this[uint appPartIndex] {
            get {
                Part part;
                this.partsByIndex.TryGetValue(appPartIndex, out part);
                return part;
            }
            set {
                this.partsByIndex[appPartIndex] = value;
                this.partsById[value.RuntimeId] = value;
            }
        }

        System.Collections.IEnumerable IApplication.ApplicationParts { get { return this.ApplicationParts; } }

        /// <summary>
        /// Sorted by each part's own Index property.
        /// </summary>
        internal IEnumerable<Part> ApplicationParts { get { return this.partsByIndex.Values.OrderBy(part => part.Index); } }

        internal bool TryGetApplicationPart(uint appPartId, out Part part) {
            return this.partsById.TryGetValue(appPartId, out part);
        }

        internal ulong Id { get { return this.id; } }

        internal string DeviceId {
            get { return this.deviceId; }
            // Can only be set while still null: a second assignment throws
            // InvalidOperationException, even with the same value.
            set {
                if (this.deviceId != null) {
                    throw new InvalidOperationException();
                }

                this.deviceId = value;
            }
        }

        internal bool IsAlive {
            // True when any part is in a state other than NotLoaded, Unknown included. False when
            // there are no parts.
            get { return this.partsByIndex.Values.Any(part => part.State != ApplicationState.NotLoaded); }
        }

        /// <summary>
        /// Returns false as soon as a part lacks metadata. Otherwise the part count must equal
        /// partsCount, so with partsCount 3 and two parts that both have metadata, the result is
        /// false.
        /// </summary>
        internal bool CanPublish {
            get {
                int nHasMetaData = 0;
                foreach (Part appPart in this.partsByIndex.Values) {
                    if (!appPart.HasMetaData) {
                        return false;
                    }
                    ++nHasMetaData;
                }
                return nHasMetaData == this.partsCount;
            }
        }

        /// <summary>
        /// Only stored here; callers set and read it.
        /// </summary>
        internal bool Published { get { return this.published; } set { this.published = value; } }

        #endregion

        #region Public overrides
        /// <summary>
        /// Only the application id is compared.
        /// </summary>
        public override bool Equals(object obj) {
            SmartHiLApplication app = obj as SmartHiLApplication;
            if (object.ReferenceEquals(app, null)) {
                return false;
            }

            return this.id == app.id;
        }

        public override int GetHashCode() {
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Follows the same null rules as Part's operators.
        /// </summary>
        public static bool operator == (SmartHiLApplication app1, SmartHiLApplication app2) {
            if (object.ReferenceEquals(app1, app2)) {
                return true;
            }

            if (object.ReferenceEquals(app1, null)) {
                return false;
            }

            return app1.Equals(app2);
        }

        public static bool operator != (SmartHiLApplication app1, SmartHiLApplication app2) {
            if (object.ReferenceEquals(app1, app2)) {
                return false;
            }

            if (object.ReferenceEquals(app1, null)) {
                return true;
            }

            return !app1.Equals(app2);
        }

        #endregion

        /// <summary>
        /// This method checks wheather the selcted item can be configured or not. 
        /// </summary>
        /// <param name="selectedItem">The selected item (TreeNode).</param>
        ///  <returns>It always returns true.</returns>
        public bool CanConfigure(object selectedItem) {
            return true;
        }

        /// <summary>
        /// These strings are used both as node names and as fixed values in the Contexts tree.
        /// </summary>
        private const string Application = "Application";
        private const string ApplicationName = "ApplicationName"; 
        private const string ApplicationPath = "ApplicationPath";
        private const string BuildDateKey = "BuildDate";
        private const string LoadDate = "LoadDate";
        private const string MetaInformation = "MetaInformation";
        private const string Translator = "Translator";
        private const string TranslationDomain = "TranslationDomain";
        private const string ResourceFiles = "ResourceFiles";
        private const string ResourceFile = "ResourceFile";
        private const string HilApplication = "HilApplication";
        private const string TypeATopology = "TypeATopology";
    }
}
