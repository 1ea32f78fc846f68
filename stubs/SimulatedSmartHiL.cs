// Stand-in for a SmartHiL hardware-in-the-loop device, which can't be had here: a plain simulation kept in
// memory, registered by IP address with a name, a number of cores and a topology (.htf). Several handles
// (several hosts) can reach it; it can disconnect and connect again. State changes of application parts are
// raised on every open handle, in order, on a background thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.HWSystem.Frame;

namespace torneTec.HostCoreServer.HardwareDeviceAccess
{
    /// <summary>An application part as the simulated device keeps it.</summary>
    public class SimulatedApplicationPart
    {
        internal SimulatedApplicationPart(uint id, uint groupId, uint membersCount, uint memberIndex)
        {
            this.Id = id;
            this.GroupId = groupId;
            this.MembersCount = membersCount;
            this.MemberIndex = memberIndex;
        }

        public uint Id { get; }
        public uint GroupId { get; }
        public uint MembersCount { get; }
        public uint MemberIndex { get; }
        public ApplicationInfo Info { get; } = new ApplicationInfo();
        public List<uint> Cores { get; internal set; } = new List<uint>();
        public Dictionary<string, List<string>> ResourceTables { get; } = new Dictionary<string, List<string>>();
        public List<string> AdditionalFiles { get; } = new List<string>();
        public int FiuCount { get; internal set; }
        public int LicensedFiuCount { get; internal set; }
    }

    public class SimulatedSmartHiL
    {
        private static readonly Dictionary<string, SimulatedSmartHiL> Devices = new Dictionary<string, SimulatedSmartHiL>();

        private readonly object sync = new object();
        private readonly Dictionary<uint, SimulatedApplicationPart> parts = new Dictionary<uint, SimulatedApplicationPart>();
        private readonly List<SimulatedDeviceHandle> handles = new List<SimulatedDeviceHandle>();
        private readonly List<SimulatedRestriction> restrictions = new List<SimulatedRestriction>();
        private Task events = Task.CompletedTask;
        private uint nextId = 1;

        private SimulatedSmartHiL(string name, uint coreCount, ITopology topology)
        {
            this.Name = name;
            this.CoreCount = coreCount;
            this.Topology = topology;
            this.Connected = true;
        }

        /// <summary>Puts a new device at <paramref name="ipAddress"/>, in place of any device there.</summary>
        public static SimulatedSmartHiL Register(string ipAddress, string name, uint coreCount, string topologyFile)
        {
            ITopology topology;
            using (var stream = File.OpenRead(topologyFile))
            {
                topology = new SmartHilTopologyDeserializer().Deserialize(stream);
            }

            var device = new SimulatedSmartHiL(name, coreCount, topology);
            lock (Devices)
            {
                Devices[ipAddress] = device;
            }

            return device;
        }

        public static SimulatedSmartHiL Find(string ipAddress)
        {
            lock (Devices)
            {
                SimulatedSmartHiL device;
                Devices.TryGetValue(ipAddress, out device);
                return device;
            }
        }

        public string Name { get; }
        public uint CoreCount { get; }
        public ITopology Topology { get; }
        public bool Connected { get; private set; }

        /// <summary>Raised when the device is connected again.</summary>
        public event EventHandler Reconnected;

        /// <summary>Opens a handle on the device, as a host does when it connects.</summary>
        public SimulatedDeviceHandle OpenHandle(object owner = null)
        {
            lock (this.sync)
            {
                if (!this.Connected)
                {
                    throw new DeviceAccessException("The SmartHiL " + this.Name + " is not connected.");
                }

                var handle = new SimulatedDeviceHandle(this, owner);
                this.handles.Add(handle);
                return handle;
            }
        }

        /// <summary>Breaks the connection: every open handle is closed and its restrictions are released.</summary>
        public void Disconnect()
        {
            List<SimulatedDeviceHandle> closed;
            lock (this.sync)
            {
                this.Connected = false;
                closed = new List<SimulatedDeviceHandle>(this.handles);
                this.handles.Clear();
                this.restrictions.Clear();
            }

            foreach (var handle in closed)
            {
                handle.Close();
            }
        }

        public void Connect()
        {
            lock (this.sync)
            {
                this.Connected = true;
            }

            this.Reconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The application part with that id, or null.</summary>
        public SimulatedApplicationPart GetPart(uint applicationId)
        {
            lock (this.sync)
            {
                SimulatedApplicationPart part;
                this.parts.TryGetValue(applicationId, out part);
                return part;
            }
        }

        /// <summary>Waits until the state changes raised so far have reached every handle.</summary>
        public void WaitForEvents()
        {
            Task pending;
            lock (this.sync)
            {
                pending = this.events;
            }

            pending.Wait();
        }

        internal void Remove(SimulatedDeviceHandle handle)
        {
            lock (this.sync)
            {
                this.handles.Remove(handle);
                this.restrictions.RemoveAll(r => r.Handle == handle);
            }
        }

        #region Access restrictions

        internal SimulatedRestriction CreateRestriction(SimulatedDeviceHandle handle)
        {
            lock (this.sync)
            {
                var restriction = new SimulatedRestriction(this, handle);
                this.restrictions.Add(restriction);
                return restriction;
            }
        }

        internal void Release(SimulatedRestriction restriction)
        {
            lock (this.sync)
            {
                this.restrictions.Remove(restriction);
            }
        }

        /// <summary>Grants a level unless a restriction of another handle holds Control or Download of the same target.</summary>
        internal bool Grant(SimulatedRestriction restriction, uint? applicationId, int level)
        {
            lock (this.sync)
            {
                if (applicationId.HasValue)
                {
                    this.Part(applicationId.Value);
                }

                bool held = this.restrictions.Any(r => r.Handle != restriction.Handle &&
                    r.LevelOf(applicationId) >= (int)HimAccessRestrictionLevelAp.Control);
                if (held)
                {
                    return false;
                }

                restriction.Levels[applicationId ?? 0] = level;
                return true;
            }
        }

        #endregion

        #region Application control

        internal IDictionary<uint, uint> RegisterNew(IEnumerable<uint> memberIndices)
        {
            lock (this.sync)
            {
                var indices = memberIndices.ToList();
                uint groupId = this.nextId++;
                var ids = new Dictionary<uint, uint>();
                foreach (uint index in indices)
                {
                    var part = new SimulatedApplicationPart(this.nextId++, groupId, (uint)indices.Count, index);
                    this.parts.Add(part.Id, part);
                    ids.Add(index, part.Id);
                }

                return ids;
            }
        }

        internal ApplicationGroupMemberData GetGroupMemberData(uint applicationId)
        {
            lock (this.sync)
            {
                var part = this.Part(applicationId);
                return new ApplicationGroupMemberData
                {
                    CoveringGroupID = part.GroupId,
                    MembersCount = part.MembersCount,
                    MemberIndex = part.MemberIndex
                };
            }
        }

        internal IEnumerable<uint> GetAll()
        {
            lock (this.sync)
            {
                return this.parts.Keys.ToList();
            }
        }

        internal ApplicationInfo GetInformation(uint applicationId)
        {
            lock (this.sync)
            {
                var info = this.Part(applicationId).Info;
                return new ApplicationInfo
                {
                    Id = info.Id,
                    Name = info.Name,
                    BuildDate = info.BuildDate,
                    LoadDate = info.LoadDate,
                    GroupName = info.GroupName,
                    Path = info.Path,
                    State = info.State
                };
            }
        }

        internal void Update(SimulatedDeviceHandle handle, uint applicationId, IHimAccessRestrictionHandle restriction,
            Action<SimulatedApplicationPart> update)
        {
            lock (this.sync)
            {
                var part = this.Part(applicationId);
                var granted = restriction as SimulatedRestriction;
                if (granted == null || granted.Handle != handle || !this.restrictions.Contains(granted) ||
                    granted.LevelOf(applicationId) == 0)
                {
                    throw new DeviceAccessException("No access restriction held for application part " + applicationId + ".");
                }

                update(part);
            }
        }

        internal void Load(SimulatedApplicationPart part, string file)
        {
            if (!File.Exists(file))
            {
                throw new DeviceAccessException("Application image not found: " + file);
            }

            part.Info.Name = Path.GetFileName(file);
            this.SetState(part, ApplicationState.Loaded);
        }

        internal void AssignCores(SimulatedApplicationPart part, IEnumerable<uint> coreIds)
        {
            var cores = coreIds.ToList();
            if (cores.Any(core => core >= this.CoreCount || this.parts.Values.Any(p => p != part && p.Cores.Contains(core))))
            {
                throw new DeviceAccessException("Core not available: " + string.Join(",", cores));
            }

            part.Cores = cores;
        }

        internal void Start(SimulatedApplicationPart part)
        {
            bool loaded = part.Info.State == ApplicationState.Loaded || part.Info.State == ApplicationState.Stopped ||
                part.Info.State == ApplicationState.Running;
            if (loaded && part.Cores.Count > 0)
            {
                this.SetState(part, ApplicationState.Running);
            }
        }

        internal void Stop(SimulatedApplicationPart part)
        {
            if (part.Info.State == ApplicationState.Unknown)
            {
                throw new DeviceAccessException("Application part " + part.Id + " is not loaded.");
            }

            this.SetState(part, ApplicationState.Stopped);
        }

        internal void Unload(SimulatedApplicationPart part)
        {
            this.parts.Remove(part.Id);
            this.SetState(part, ApplicationState.Removed);
        }

        internal IEnumerable<uint> GetSystemCoreIDs(CoreSelection selection)
        {
            lock (this.sync)
            {
                var all = Enumerable.Range(0, (int)this.CoreCount).Select(core => (uint)core);
                if (selection == CoreSelection.Free)
                {
                    all = all.Where(core => !this.parts.Values.Any(p => p.Cores.Contains(core)));
                }

                return all.ToList();
            }
        }

        private SimulatedApplicationPart Part(uint applicationId)
        {
            SimulatedApplicationPart part;
            if (!this.parts.TryGetValue(applicationId, out part))
            {
                throw new DeviceAccessException("Unknown application part " + applicationId + ".");
            }

            return part;
        }

        /// <summary>Sets the state and raises the change on every open handle, in order, on a background thread.</summary>
        private void SetState(SimulatedApplicationPart part, ApplicationState state)
        {
            if (part.Info.State == state)
            {
                return;
            }

            part.Info.State = state;
            var receivers = new List<SimulatedDeviceHandle>(this.handles);
            var args = new ApplicationEventArgs(part.Id, state);
            this.events = this.events.ContinueWith(
                previous => receivers.ForEach(handle => handle.RaiseStatusChanged(args)), TaskScheduler.Default);
        }

        #endregion
    }

    /// <summary>A host's handle on a simulated SmartHiL; it serves as device, common and application control handle.</summary>
    public class SimulatedDeviceHandle : IHimDeviceHandle, IHimApplicationControlHandle, ICommonDeviceHandle,
        IBasicDeviceHandleWrp, ITopologyGetter
    {
        private readonly SimulatedSmartHiL device;
        private bool closed;

        internal SimulatedDeviceHandle(SimulatedSmartHiL device, object owner)
        {
            this.device = device;
            this.Owner = owner;
        }

        public event EventHandler<ApplicationEventArgs> OnApplicationStatusChanged;
        public event EventHandler OnSystemInaccessible;

        public object Owner { get; }
        public object Inventory { get { return this; } }
        public object BasicDeviceHandle { get { return this; } }
        public ITopology HWTopology { get { return this.device.Topology; } }
        public bool Accessible { get { return !this.closed && this.device.Connected; } }
        public IHimApplicationControlHandle ApplicationControl { get { return this; } }

        public string ReadCurrentSystemName()
        {
            this.Check();
            return this.device.Name;
        }

        public IHimAccessRestrictionHandle CreateAccessRestrictionHandle()
        {
            this.Check();
            return this.device.CreateRestriction(this);
        }

        public IDictionary<uint, uint> RegisterNew(IEnumerable<uint> memberIndices)
        {
            this.Check();
            return this.device.RegisterNew(memberIndices);
        }

        public ApplicationGroupMemberData GetGroupMemberData(uint applicationId)
        {
            this.Check();
            return this.device.GetGroupMemberData(applicationId);
        }

        public IEnumerable<uint> GetAll()
        {
            this.Check();
            return this.device.GetAll();
        }

        public ApplicationInfo GetInformation(uint applicationId)
        {
            this.Check();
            return this.device.GetInformation(applicationId);
        }

        public void SetInformation(uint applicationId, ApplicationInfo info, IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, part =>
            {
                part.Info.Id = info.Id;
                part.Info.BuildDate = info.BuildDate;
                part.Info.LoadDate = info.LoadDate;
                part.Info.GroupName = info.GroupName;
                part.Info.Path = info.Path;
            });
        }

        public void SetFailureSimulationInformation(uint applicationId, int fiuCount, int licensedFiuCount,
            IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, part =>
            {
                part.FiuCount = fiuCount;
                part.LicensedFiuCount = licensedFiuCount;
            });
        }

        public void AssignCoreIDs(uint applicationId, IEnumerable<uint> coreIds, IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, part => this.device.AssignCores(part, coreIds));
        }

        public void SetResourceMappingTable(uint applicationId, string tableName, IEnumerable<string> entries,
            IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, part => part.ResourceTables[tableName] = entries.ToList());
        }

        public void Load(uint applicationId, ApplicationTarget target, string file, IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, part => this.device.Load(part, file));
        }

        public void LoadAdditionalFile(uint applicationId, string file, string name, string description, string fileType,
            bool overwrite, IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, part =>
            {
                if (!File.Exists(file))
                {
                    throw new DeviceAccessException("Additional file not found: " + file);
                }

                part.AdditionalFiles.Add(name);
            });
        }

        public ApplicationState Start1(uint applicationId, IHimAccessRestrictionHandle restriction)
        {
            ApplicationState state = ApplicationState.Unknown;
            this.Update(applicationId, restriction, part =>
            {
                this.device.Start(part);
                state = part.Info.State;
            });
            return state;
        }

        public void Stop(uint applicationId, IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, this.device.Stop);
        }

        public void Unload(uint applicationId, IHimAccessRestrictionHandle restriction)
        {
            this.Update(applicationId, restriction, this.device.Unload);
        }

        public IEnumerable<uint> GetSystemCoreIDs(CoreSelection selection)
        {
            this.Check();
            return this.device.GetSystemCoreIDs(selection);
        }

        public void Dispose()
        {
            this.closed = true;
            this.device.Remove(this);
        }

        internal void Close()
        {
            this.closed = true;
            this.OnSystemInaccessible?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseStatusChanged(ApplicationEventArgs args)
        {
            if (this.Accessible)
            {
                this.OnApplicationStatusChanged?.Invoke(this, args);
            }
        }

        private void Update(uint applicationId, IHimAccessRestrictionHandle restriction, Action<SimulatedApplicationPart> update)
        {
            this.Check();
            this.device.Update(this, applicationId, restriction, update);
        }

        private void Check()
        {
            if (!this.Accessible)
            {
                throw new DeviceAccessException("The SmartHiL is not accessible.");
            }
        }
    }

    /// <summary>An access restriction taken through one handle: a level for the device (key 0) or for parts.</summary>
    internal class SimulatedRestriction : IHimAccessRestrictionHandle
    {
        private readonly SimulatedSmartHiL device;

        internal SimulatedRestriction(SimulatedSmartHiL device, SimulatedDeviceHandle handle)
        {
            this.device = device;
            this.Handle = handle;
        }

        internal SimulatedDeviceHandle Handle { get; }
        internal Dictionary<uint, int> Levels { get; } = new Dictionary<uint, int>();

        public bool SetLevel(HimAccessRestrictionLevelCn level)
        {
            return this.Grant(null, (int)level);
        }

        public bool SetLevel(HimAccessRestrictionLevelAp level, uint applicationId)
        {
            return this.Grant(applicationId, (int)level);
        }

        public void Dispose()
        {
            this.device.Release(this);
        }

        internal int LevelOf(uint? applicationId)
        {
            int level;
            this.Levels.TryGetValue(applicationId ?? 0, out level);
            return level;
        }

        private bool Grant(uint? applicationId, int level)
        {
            if (!this.Handle.Accessible)
            {
                throw new DeviceAccessException("The SmartHiL is not accessible.");
            }

            return this.device.Grant(this, applicationId, level);
        }
    }
}
