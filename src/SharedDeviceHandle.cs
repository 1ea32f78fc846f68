/*
 * Gets a device handle for a link from the shared device list provider, reusing an existing handle
 * or creating one owned by this instance. It subscribes to the handle's inaccessible event and
 * derives the HIM handle from it. Both disposal and loss of the device go through one
 * deregistration step. That step raises SystemInaccessible, unsubscribes, disposes the handle only
 * if this instance owns it, and clears both handles.
 */
using System;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.HardwareDeviceAccess;

namespace torneTec.HostCoreServer.DownloadManagement
{
    /// <summary>
    /// The class SharedDeviceHandle represents a torneTec hardware system and implements the IHybridDeviceHandle 
    /// interface. It shares the device handle of the device list provider and registers for the DeviceHandle's 
    /// OnSystemInaccessible event.
    /// </summary>
    internal class SharedDeviceHandle : IHybridDeviceHandle
    {
        /// <summary>
        /// A single static provider instance is shared by all SharedDeviceHandle objects.
        /// </summary>
        private static IDeviceListProvider deviceListProvider = DeviceListProviderFactory.GetSingleton();
        /// <summary>
        /// Serves both as the lock object and as the owner token passed to CreateDeviceHandle;
        /// comparing Owner against it tells whether this instance created the handle.
        /// </summary>
        private object ownerProxy = new object();
        private ICommonDeviceHandle cmnDeviceHandle;
        private IHimDeviceHandle himDeviceHandle;
        #region Constructors and Destructors

        internal SharedDeviceHandle(IDeviceLinkInfo linkInfo)
        {
            lock (this.ownerProxy)
            {
                // An existing handle for the same link is reused first, and a new one is created
                // only when none is found.
                this.cmnDeviceHandle = deviceListProvider.FindDeviceHandle(linkInfo);
                if (this.cmnDeviceHandle == null)
                {
                    this.cmnDeviceHandle = deviceListProvider.CreateDeviceHandle(linkInfo, this.ownerProxy);
                }

                // If creation also yields null, both handles stay null and both properties throw
                // DeviceAccessException.
                if (this.cmnDeviceHandle != null)
                {
                    this.cmnDeviceHandle.OnSystemInaccessible += this.SystemInaccessibleEventListener;
                    var basicWrapper = (IBasicDeviceHandleWrp)this.CommonDeviceHandle;
                    this.himDeviceHandle = (IHimDeviceHandle)basicWrapper.BasicDeviceHandle;
                }
            }
        }

        /// <summary>
        /// Unlike in PrivateDeviceHandle, the finalizer here still runs the full deregistration
        /// through Dispose(false).
        /// </summary>
        ~SharedDeviceHandle()
        {
            this.Dispose(false);
        }
        #endregion

        #region Implemented Interfaces

        #region ICommonDeviceHandle

        public ICommonDeviceHandle CommonDeviceHandle
        {
            get  
            {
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

        /// <summary>
        /// GC.SuppressFinalize is not called, so the finalizer runs later and finds the handle
        /// already cleared.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (this.ownerProxy)
            {
                this.DeregisterDeviceHandle();
            }
        }
        #endregion

        private void SystemInaccessibleEventListener(object sender, EventArgs args)
        {
            lock (this.ownerProxy)
            {
                this.DeregisterDeviceHandle();
            }
        }

        private void DeregisterDeviceHandle()
        {
            // The null check makes deregistration run at most once per handle, whether disposal or
            // the inaccessible event triggers it.
            if (this.cmnDeviceHandle != null)
            {
                this.OnSystemInaccessible(new EventArgs());

                this.cmnDeviceHandle.OnSystemInaccessible -= this.SystemInaccessibleEventListener;
                // A handle obtained through FindDeviceHandle has a different owner and is not
                // disposed here.
                if (this.cmnDeviceHandle.Owner == this.ownerProxy)
                {
                    this.cmnDeviceHandle.Dispose();
                }
                this.cmnDeviceHandle = null;
                this.himDeviceHandle = null;
            }
        }
        #endregion
    }
}
