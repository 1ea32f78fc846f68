/*
 * Holds the state of one download to a SmartHiL device. Construction claims the device's access
 * restrictions and prepares the build result, and disposal releases both. Between those two points
 * the session counts download steps and turns each Progress call into a percentage. It also
 * exposes the applications found on the device at construction, and those among them that the
 * build result conflicts with. Callers store the compatibility check result and the final success
 * flag on the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.HardwareDeviceAccess;


namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    internal class DownloadSession : IDisposable
    {
        private const int NumberOfDefaultSteps = 1; // 1 for UnloadConflictingApplications()  
        private readonly SmartHiLDevice targetDevice;
        private readonly IBuildResult buildResult;
        private readonly int numberOfSteps;
        /// <summary>
        /// True while the device's access restrictions are held. Dispose releases them only when
        /// this is set, so they are released at most once.
        /// </summary>
        private bool hasAccessRestriction;
        private int progress;
        private bool succeeded;
        private CompatibilityCheckResult checkResult;
        private Dictionary<UInt64, SmartHiLApplication> alreadyLoadedApplications;
        private bool disposed;
        #region Constructors and Destructors
        internal DownloadSession(SmartHiLDevice targetDevice, string buildResultPath)
        {
            this.targetDevice = targetDevice;

            // Restrictions are acquired before anything else. If acquiring them fails, the
            // constructor throws DeviceAccessException and holds nothing that needs releasing.
            this.hasAccessRestriction = this.targetDevice.AcquireAccessRestrictions();

            if (!this.hasAccessRestriction)
            {
                throw new DeviceAccessException("Unable to acquire necessary access restrictions.");
            }

            try
            {
                this.buildResult = Plugins.BuildResult.Create(buildResultPath);
                if (!this.buildResult.PrepareForDownload())
                {
                    throw new BuildResultAccessException("The build result can't be downloaded.");
                }
            }
            catch (BuildResultAccessException ex)
            {
                // When creating or preparing the build result fails with
                // BuildResultAccessException, the restriction is released before the exception is
                // rethrown. The flag is cleared so that a later Dispose or the finalizer does not
                // release it a second time.
                this.targetDevice.ReleaseAccessRestrictions();
                this.hasAccessRestriction = false;
                throw ex;
            }

            // The applications must be read before the step count below, because
            // ConflictingApplications filters this dictionary.
            this.alreadyLoadedApplications = this.targetDevice.LookupAllApplications();

            /*
            * The tricky step is to retrieve the number of required download
            * steps for the given build result and the loaded application's,
            * being connected to the established device.
            */

            this.numberOfSteps = NumberOfDefaultSteps + this.ConflictingApplications.Count() +
                                this.buildResult.NumberOfApplicationParts + 1;
        }

        /// <summary>
        /// On the finalizer path only the access restrictions are released; the build result is
        /// left alone.
        /// </summary>
        ~DownloadSession()
        {
            this.Dispose(false);
        }
        #endregion

        #region Methods

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if(this.buildResult != null)
                    {
                        this.BuildResult.Dispose();
                    }

                    this.progress = 0;  
                }
                if(this.hasAccessRestriction)
                {
                    this.targetDevice.ReleaseAccessRestrictions();
                    this.hasAccessRestriction = false;
                }
            }
            this.disposed = true;
        }

        /// <summary>
        /// Each call advances one step and returns the new percentage, clamped to 1..99 so that 100
        /// is never reported. Example: 2 conflicting applications and 3 application parts give
        /// 1+2+3+1 = 7 steps and a multiplier of Math.Round(100/7) = 14. Successive calls return
        /// 14, 28 … 98, and an eighth call's 112 is clamped to 99.
        /// </summary>
        internal int Progress()
        {
            // Math.Round rounds halves to even, so with 200 or more steps the multiplier is 0 and
            // every call returns 1.
            var multiplier = Math.Round(100d/this.numberOfSteps);

            this.progress = this.progress + 1; 
            int progressNew = System.Convert.ToInt32(Math.Floor(this.progress*multiplier)); 

            if(progressNew == 0)
            {
                progressNew = 1;
            }
            else if(progressNew >= 100)
            {
                progressNew = 99; 
            }

            return progressNew;
        }
        #endregion
        
        #region Properties

        internal bool Succeeded
        {
            get
            {
                return this.succeeded;
            }

            set
            {
                this.succeeded = value;
            }
        }

        internal IBuildResult BuildResult
        {
            get
            {
                return this.buildResult;
            }
        }

        internal CompatibilityCheckResult CompatibilityCheckResult
        {
            get
            {
                return this.checkResult;
            }

            set
            {
                this.checkResult = value;
            }
        }

        /// <summary>
        /// Evaluated lazily: each enumeration filters the loaded applications again with the build
        /// result's ConflictsWith test.
        /// </summary>
        internal IEnumerable<SmartHiLApplication> ConflictingApplications
        {
            get
            {
                return this.alreadyLoadedApplications.Values.Where(this.buildResult.ConflictsWith);
            }
        }

        internal IEnumerable<SmartHiLApplication> LoadedApplications
        {
            get
            {
                return this.alreadyLoadedApplications.Values;
            }
        }
        #endregion
    }
}
