/*
 * Tracks a device handle obtained from a device provider and obtains it again when the device
 * comes back. The constructor subscribes to the provider's accessible event and tries to connect
 * at once. Each successful connection subscribes to the handle's inaccessible event, derives the
 * HIM handle from it and raises SystemAccessible. Losing the device raises SystemInaccessible and
 * clears both handles, so the next accessible event connects again. Every change to the connection
 * state runs under initLock.
 */
using System;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.HardwareDeviceAccess;

namespace torneTec.HostCoreServer.DownloadManagement
{
    /// <summary>
    /// The class PrivateDeviceHandle represents a torneTec hardware system and implements the IHybridDeviceHandle 
    /// interface. It registers for the DeviceProvider's OnDeviceAccessible event as well as for the DeviceHandle's 
    /// OnSystemInaccessible event.
    /// </summary>
    internal class PrivateDeviceHandle : IHybridDeviceHandle
    {
        private readonly IDeviceLinkInfo linkInfo;
        private readonly IDeviceProvider deviceProvider;
        /// <summary>
        /// Serializes the constructor, both event listeners and Dispose, so a provider event that
        /// arrives during construction waits until the fields are set.
        /// </summary>
        private readonly object initLock = new object();
        private ICommonDeviceHandle cmnDeviceHandle;
        private IHimDeviceHandle himDeviceHandle;
        #region Constructors and Destructors

        internal PrivateDeviceHandle(IDeviceLinkInfo linkInfo, IDeviceProvider deviceProvider)
        {
            lock (this.initLock)
            {
                this.linkInfo = linkInfo;
                this.deviceProvider = deviceProvider;
                this.deviceProvider.OnDeviceAccessible += this.DeviceAccessibleEventListener;
                this.Connect();
            }
        }

        /// <summary>
        /// The finalizer path only takes the lock; unsubscribing and disposing the provider happen
        /// only on explicit disposal.
        /// </summary>
        ~PrivateDeviceHandle()
        {
            this.Dispose(false);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Implemented Interfaces

        #region ICommonDeviceHandle

        public ICommonDeviceHandle CommonDeviceHandle
        {
            get  
            {
                // The handle is null before the first connection and after the device goes
                // inaccessible, so callers get DeviceAccessException at those times.
                if (this.cmnDeviceHandle == null)
                {
                    throw new DeviceAccessException("No CommonDeviceHandle for target system.");
                }
                return this.cmnDeviceHandle;
            }
        }
        #endregion

        #region IHimDeviceHandle

        public IHimDeviceHandle HimDeviceHandle
        {
            get  
            {
                if (this.himDeviceHandle == null)
                {
                    throw new DeviceAccessException("No HimDeviceHandle for target system.");
                }
                return this.himDeviceHandle;
            }
        }
        #endregion

        #region Events

        public event EventHandler SystemAccessible;

        protected virtual void OnSystemAccessible(EventArgs args)
        {
            if (this.SystemAccessible != null)
            {
                this.SystemAccessible(this, args);
            }
        }

        public event EventHandler SystemInaccessible;

        protected virtual void OnSystemInaccessible(EventArgs args)
        {
            if (this.SystemInaccessible != null)
            {
                this.SystemInaccessible(this, args);
            }
        }
        #endregion

        #endregion

        #region Methods

        #region IDisposable

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (this.initLock)
            {
                if (disposing)
                {
                    if (this.cmnDeviceHandle != null)
                    {
                        this.cmnDeviceHandle.OnSystemInaccessible -= this.DeviceInaccessibleEventListener;
                    }
                    // Disposing this object also disposes the device provider it was given.
                    this.deviceProvider.Dispose();
                }
            }
        }
        #endregion

        private void DeviceAccessibleEventListener(object sender, EventArgs args)
        {
            lock (this.initLock)
            {
                this.Connect();
            }
        }

        private void Connect()
        {
            // Does nothing while a handle is held, so repeated accessible events neither subscribe
            // twice nor raise SystemAccessible again.
            if (this.cmnDeviceHandle == null)
            {

                this.cmnDeviceHandle = this.deviceProvider.GetDeviceHandle();
                // A null handle from the provider leaves the object disconnected, and a later
                // accessible event retries.
                if (this.cmnDeviceHandle != null)
                {
                    this.cmnDeviceHandle.OnSystemInaccessible += this.DeviceInaccessibleEventListener;
                    var basicWrapper = (IBasicDeviceHandleWrp)this.CommonDeviceHandle;
                    this.himDeviceHandle = (IHimDeviceHandle)basicWrapper.BasicDeviceHandle;
                    this.OnSystemAccessible(new EventArgs());
                }
            }
        }

        private void DeviceInaccessibleEventListener(object sender, EventArgs args)
        {
            lock (this.initLock)
            {
                // Subscribers are notified before the handles are cleared, and their handlers run
                // while initLock is held.
                this.OnSystemInaccessible(new EventArgs());
                this.cmnDeviceHandle.OnSystemInaccessible -= this.DeviceInaccessibleEventListener;
                // Clearing the handle lets the next accessible event pass the null check in
                // Connect and reconnect.
                this.cmnDeviceHandle = null;
                this.himDeviceHandle = null;
            }
        }
        #endregion
    }
}
