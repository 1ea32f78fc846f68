/*
 * Declares the enums and interfaces that download plugins share for build results. An IBuildResult
 * can be prepared for download, matched or tested for conflicts against a loaded SmartHiL
 * application, checked for hardware compatibility against a target topology, and downloaded, which
 * hands the loaded application back through an out parameter. IRtaInfo lists application binaries
 * and the additional files that belong to each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using torneTec.HostCoreServer.HWSystem.Hil.Download;
using torneTec.HostCoreServer.HWSystem.Hil.Download.Interfaces;

using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.HardwareDeviceAccess;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    [System.Flags]
	internal enum EcuFaults
	{
		Unknown                =	   0,
		OpenCircuit            =	   1,
		ShortenToGND           =	   2,
		ShortenToVBat          =	   3,
		ShortenToSensor        =	   4,
		ShortenToActor         =	   5,
        ShortenToBus           =     6
	};

	internal enum EcuName
	{
		Unknown = 0,
		DeviceName = 1,
		FunctionBlockName = 2
	};

    /// <summary>
    /// None is the zero default; the other members take 1, 2 and 3 implicitly.
    /// </summary>
    internal enum FiuOptions
    {
        None = 0,
        Enforced,
        NotEnforced,
        Irrelevant
    }

    internal interface IBuildResult : IDisposable
    {
        string ApplicationName { get; }
        string HostSourcePath { get; }
        int NumberOfApplicationParts { get; }
        bool PrepareForDownload();
        bool Matches(SmartHiLApplication loadedApp);
        bool ConflictsWith(SmartHiLApplication loadedApp);

        CompatibilityCheckResult CheckHardwareCompatibility(IHimDeviceHandle deviceHandle, ITopology targetTopology, ITopologyComparer comparer);
        /// <summary>
        /// Returns success as a bool, and the downloaded application comes back through the out
        /// parameter.
        /// </summary>
        bool Download(IHimDeviceHandle deviceHandle, ISteerer steerer, out SmartHiLApplication application);
    }

    internal interface IRtaInfo
    {
        int NumberOfApplications { get; }
        IEnumerable<RtaApplicationBinary> ApplicationBinaries { get; }
        /// <summary>
        /// Takes an unsigned index, so a negative index cannot be passed.
        /// </summary>
        RtaApplicationBinary GetApplicationBinary(uint applIndex);
        IEnumerable<RtaAdditionalFile> GetAdditionalFiles(RtaApplicationBinary appl);
	}
}
