/*
 * Disposable handle that pairs a common device handle with a hardware device handle and raises
 * events as the system becomes accessible or inaccessible.
 */
using torneTec.HostCoreServer.DeviceListProvider;


namespace torneTec.HostCoreServer.DownloadManagement
{

    interface IHybridDeviceHandle : System.IDisposable
    {
        event System.EventHandler SystemAccessible;
        event System.EventHandler SystemInaccessible;
        ICommonDeviceHandle CommonDeviceHandle { get; }
        HardwareDeviceAccess.IHimDeviceHandle HimDeviceHandle { get; }
    }

}
