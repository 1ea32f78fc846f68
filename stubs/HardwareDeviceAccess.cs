// Stand-in for the device access library (torneTec.HostCoreServer.HardwareDeviceAccess), which can't be had here:
// the interfaces and types the plug-in reaches a SmartHiL through. SimulatedSmartHiL.cs holds the device itself.
using System;
using System.Collections.Generic;

namespace torneTec.HostCoreServer.HardwareDeviceAccess
{
    /// <summary>
    /// The state of an application part. The plug-in reads one state under two names:
    /// Started/Running, Initialized/Stopped and NotLoaded/Removed; Unknown means "no state yet".
    /// </summary>
    public enum ApplicationState
    {
        Unknown = 0,
        Loaded,
        Inactive,
        Stopped,
        Initialized = Stopped,
        Running,
        Started = Running,
        Removed,
        NotLoaded = Removed
    }

    public enum CoreSelection
    {
        All,
        Free
    }

    public enum ApplicationTarget
    {
        Target
    }

    public enum HimAccessRestrictionLevelAp
    {
        Monitor = 1,
        Control,
        Download
    }

    public enum HimAccessRestrictionLevelCn
    {
        Control = 2
    }

    public class DeviceAccessException : Exception
    {
        public DeviceAccessException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The information kept on the device for an application part.</summary>
    public class ApplicationInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime BuildDate { get; set; }
        public DateTime LoadDate { get; set; }
        public string GroupName { get; set; }
        public string Path { get; set; }
        public ApplicationState State { get; set; }
    }

    /// <summary>Where an application part stands in its group.</summary>
    public struct ApplicationGroupMemberData
    {
        public uint CoveringGroupID { get; set; }
        public uint MembersCount { get; set; }
        public uint MemberIndex { get; set; }
    }

    public class ApplicationEventArgs : EventArgs
    {
        public ApplicationEventArgs(uint applicationId, ApplicationState applicationState)
        {
            this.ApplicationId = applicationId;
            this.ApplicationState = applicationState;
        }

        public uint ApplicationId { get; }
        public ApplicationState ApplicationState { get; }
    }

    /// <summary>An access restriction on the device (Cn) or on application parts (Ap); disposing releases it.</summary>
    public interface IHimAccessRestrictionHandle : IDisposable
    {
        bool SetLevel(HimAccessRestrictionLevelCn level);
        bool SetLevel(HimAccessRestrictionLevelAp level, uint applicationId);
    }

    public interface IHimApplicationControlHandle
    {
        event EventHandler<ApplicationEventArgs> OnApplicationStatusChanged;
        IDictionary<uint, uint> RegisterNew(IEnumerable<uint> memberIndices);
        ApplicationGroupMemberData GetGroupMemberData(uint applicationId);
        IEnumerable<uint> GetAll();
        ApplicationInfo GetInformation(uint applicationId);
        void SetInformation(uint applicationId, ApplicationInfo info, IHimAccessRestrictionHandle restriction);
        void SetFailureSimulationInformation(uint applicationId, int fiuCount, int licensedFiuCount, IHimAccessRestrictionHandle restriction);
        void AssignCoreIDs(uint applicationId, IEnumerable<uint> coreIds, IHimAccessRestrictionHandle restriction);
        void SetResourceMappingTable(uint applicationId, string tableName, IEnumerable<string> entries, IHimAccessRestrictionHandle restriction);
        void Load(uint applicationId, ApplicationTarget target, string file, IHimAccessRestrictionHandle restriction);
        void LoadAdditionalFile(uint applicationId, string file, string name, string description, string fileType, bool overwrite, IHimAccessRestrictionHandle restriction);
        ApplicationState Start1(uint applicationId, IHimAccessRestrictionHandle restriction);
        void Stop(uint applicationId, IHimAccessRestrictionHandle restriction);
        void Unload(uint applicationId, IHimAccessRestrictionHandle restriction);
        IEnumerable<uint> GetSystemCoreIDs(CoreSelection selection);
    }

    public interface IHimDeviceHandle
    {
        bool Accessible { get; }
        IHimApplicationControlHandle ApplicationControl { get; }
        string ReadCurrentSystemName();
        IHimAccessRestrictionHandle CreateAccessRestrictionHandle();
    }
}
