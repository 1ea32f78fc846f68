// Stand-in for the host's device list (torneTec.HostCoreServer.DeviceListProvider), which can't be had here.
// Handles are opened on the simulated SmartHiL devices (SimulatedSmartHiL) registered at the link's address.
using System;
using System.Collections.Generic;
using System.Net;
using torneTec.HostCoreServer.HardwareDeviceAccess;

namespace torneTec.HostCoreServer.DeviceListProvider
{
    public interface IDeviceLinkInfo
    {
    }

    /// <summary>The local link to a device: its IPv4 address and its MAC address, which identifies it.</summary>
    public class Ipv4Info : IDeviceLinkInfo
    {
        public Ipv4Info(byte[] ipAddress, string macAddress)
        {
            this.IpAddress = ipAddress;
            this.MacAddress = macAddress;
        }

        public byte[] IpAddress { get; }
        public string MacAddress { get; }
    }

    /// <summary>A device handle as the host shares it.</summary>
    public interface ICommonDeviceHandle : IDisposable
    {
        event EventHandler OnSystemInaccessible;
        object Owner { get; }
        object Inventory { get; }
    }

    public interface IBasicDeviceHandleWrp
    {
        object BasicDeviceHandle { get; }
    }

    public interface IDeviceListProvider
    {
        ICommonDeviceHandle FindDeviceHandle(IDeviceLinkInfo linkInfo);
        ICommonDeviceHandle CreateDeviceHandle(IDeviceLinkInfo linkInfo, object owner);
    }

    /// <summary>Hands out the device handles of one device that a plug-in holds privately.</summary>
    public interface IDeviceProvider : IDisposable
    {
        event EventHandler OnDeviceAccessible;
        ICommonDeviceHandle GetDeviceHandle();
    }

    public static class DeviceListProviderFactory
    {
        private static readonly IDeviceListProvider Singleton = new DeviceList();

        public static IDeviceListProvider GetSingleton()
        {
            return Singleton;
        }

        /// <summary>The host's list of live device handles, by IP address.</summary>
        private class DeviceList : IDeviceListProvider
        {
            private readonly Dictionary<string, SimulatedDeviceHandle> handles = new Dictionary<string, SimulatedDeviceHandle>();

            public ICommonDeviceHandle FindDeviceHandle(IDeviceLinkInfo linkInfo)
            {
                lock (this.handles)
                {
                    SimulatedDeviceHandle handle;
                    this.handles.TryGetValue(AddressOf(linkInfo), out handle);
                    return handle != null && handle.Accessible ? handle : null;
                }
            }

            public ICommonDeviceHandle CreateDeviceHandle(IDeviceLinkInfo linkInfo, object owner)
            {
                SimulatedSmartHiL device = SimulatedSmartHiL.Find(AddressOf(linkInfo));
                if (device == null || !device.Connected)
                {
                    return null;
                }

                SimulatedDeviceHandle handle = device.OpenHandle(owner);
                lock (this.handles)
                {
                    this.handles[AddressOf(linkInfo)] = handle;
                }

                return handle;
            }
        }

        internal static string AddressOf(IDeviceLinkInfo linkInfo)
        {
            return new IPAddress(((Ipv4Info)linkInfo).IpAddress).ToString();
        }
    }

    /// <summary>A device provider for one simulated device.</summary>
    public class SimulatedDeviceProvider : IDeviceProvider
    {
        private readonly SimulatedSmartHiL device;
        private SimulatedDeviceHandle handle;

        public SimulatedDeviceProvider(IDeviceLinkInfo linkInfo)
        {
            this.device = SimulatedSmartHiL.Find(DeviceListProviderFactory.AddressOf(linkInfo));
            if (this.device != null)
            {
                this.device.Reconnected += this.DeviceReconnected;
            }
        }

        public event EventHandler OnDeviceAccessible;

        public ICommonDeviceHandle GetDeviceHandle()
        {
            if (this.device == null || !this.device.Connected)
            {
                return null;
            }

            this.handle?.Dispose();
            this.handle = this.device.OpenHandle(this);
            return this.handle;
        }

        public void Dispose()
        {
            if (this.device != null)
            {
                this.device.Reconnected -= this.DeviceReconnected;
            }

            this.handle?.Dispose();
        }

        private void DeviceReconnected(object sender, EventArgs e)
        {
            this.OnDeviceAccessible?.Invoke(this, EventArgs.Empty);
        }
    }
}
