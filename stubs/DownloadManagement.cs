// Stand-in for the host's download management API (torneTec.HostCoreServer.DownloadManagement):
// the interfaces the download manager calls a plug-in through and the types they carry. The host can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement
{
    /// <summary>Names the system a download plug-in is for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DownloadPluginAttribute : Attribute
    {
        public DownloadPluginAttribute(string systemName)
        {
            this.SystemName = systemName;
        }

        public string SystemName { get; }
    }

    public enum PluginActionResult
    {
        Succeeded,
        DownloadPluginReturnedError,
        BuildResultAccessFailed,
        PluginInternalError
    }

    public enum DownloadStatus
    {
        Downloading,
        Finished,
        Abort
    }

    public enum DownloadTarget
    {
        Target
    }

    public enum DownloadProceeding
    {
        Download,
        DownloadWithoutOptionalHardware,
        DownloadWithDivergingChannelInformation,
        Abort
    }

    [Flags]
    public enum HardwareCompatibilityStates
    {
        None = 0,
        Empty = 0,
        IsCompatible = 1,
        Incompatible = 2,
        IsRelinkingNeeded = 4,
        IsPatchingNeeded = 8,
        InconsistentTarget = 16
    }

    public enum SimulationState
    {
        Unknown,
        Loaded,
        Stopped,
        Running
    }

    public enum ApplicationAction
    {
        Loaded,
        Added,
        Updated,
        Removed
    }

    public class DownloadProgressEventArgs : EventArgs
    {
        public DownloadProgressEventArgs(string applicationName, DownloadStatus status, int progress = 0, string message = null)
        {
            this.ApplicationName = applicationName;
            this.Status = status;
            this.Progress = progress;
            this.Message = message;
        }

        public string ApplicationName { get; }
        public DownloadStatus Status { get; }
        public int Progress { get; }
        public string Message { get; }
    }

    public class ApplicationEventArgs : EventArgs
    {
        public ApplicationEventArgs(ApplicationAction action, IApplication application)
        {
            this.Action = action;
            this.Application = application;
        }

        public ApplicationAction Action { get; }
        public IApplication Application { get; }
    }

    public class DownloadException : Exception
    {
        public DownloadException()
        {
        }

        public DownloadException(string message)
            : base(message)
        {
        }
    }

    public class BuildResultAccessException : Exception
    {
        public BuildResultAccessException(string message)
            : base(message)
        {
        }

        public BuildResultAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>Takes the differences that a compatibility check finds.</summary>
    public interface ITopologyComparer
    {
        void AddDifference(string category, BaseMessage message, bool isError);
    }

    public record TopologyDifference(string Category, BaseMessage Message, bool IsError);

    /// <summary>Collects the differences for the host to read.</summary>
    public class TopologyComparer : ITopologyComparer
    {
        public List<TopologyDifference> Differences { get; } = new List<TopologyDifference>();

        public void AddDifference(string category, BaseMessage message, bool isError)
        {
            this.Differences.Add(new TopologyDifference(category, message, isError));
        }
    }

    public interface IApplicationPart
    {
        object LowLevelId { get; }
        string Name { get; }
    }

    public interface IApplication
    {
        string Name { get; }
        DateTime BuildDate { get; }
        string PreDownloadFilePath { get; }
        SimulationState State { get; }
        object LowLevelId { get; }
        IEnumerable ApplicationParts { get; }
    }

    /// <summary>The members of a download plug-in that the download manager calls.</summary>
    public interface IDownloadPlugin
    {
        event EventHandler<DownloadProgressEventArgs> DownloadProgressed;
        PluginActionResult StartDownloadSession(string buildResultPath);
        PluginActionResult CheckHardwareCompatibility(ITopologyComparer comparer, out HardwareCompatibilityStates? compatibility);
        PluginActionResult CheckApplicationConflicts(out IEnumerable<IApplication> applications);
        PluginActionResult Download(DownloadTarget target, bool autoStart, DownloadProceeding proceeding, out IApplication application);
        void EndDownloadSession();
    }

    /// <summary>The members of a plug-in that the host calls to handle the applications on a device.</summary>
    public interface IApplicationHandlingPlugin
    {
        event EventHandler<ApplicationEventArgs> ApplicationStateChanged;
        string GetApplicationName(string applicationFile);
        string GetDeviceName();
        ICollection<IApplication> GetLoadedApplications();
        IApplication GetLoadedApplication(string buildResultPath);
        bool StartApplication(IApplication application);
        bool StopApplication(IApplication application);
        bool UnloadApplication(IApplication application);
    }

    #region Display of an application (adapter plug-in)

    public interface IConsistentElement
    {
        string Name { get; }
    }

    public class ConsistentNode : IConsistentElement, IEnumerable<IConsistentElement>
    {
        private readonly List<IConsistentElement> children = new List<IConsistentElement>();

        public ConsistentNode(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public void Add(IConsistentElement element)
        {
            this.children.Add(element);
        }

        public IEnumerator<IConsistentElement> GetEnumerator()
        {
            return this.children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class ReadOnlyValue : IConsistentElement
    {
        public ReadOnlyValue(string name, string unit, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public struct LayoutStruct
    {
        public LayoutStruct(string layoutFile, string context)
        {
            this.LayoutFile = layoutFile;
        }

        public string LayoutFile { get; }
    }

    public enum ConfigurationStatus
    {
        Unknown
    }

    public interface IWorkingValue
    {
    }

    /// <summary>What the host's display reads of an object.</summary>
    public interface IAdapterPlugin
    {
        IDictionary<string, IConsistentElement> Contexts { get; }
        IEnumerable<LayoutStruct> Layouts { get; }
    }

    #endregion
}
