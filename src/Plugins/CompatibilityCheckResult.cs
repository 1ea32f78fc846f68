/*
 * Combines a hardware check result and an FIU configuration check result into one set of
 * HardwareCompatibilityStates flags. The flags are computed once in the constructor and exposed
 * read-only alongside both inputs. CreateDefault builds a result from a shared all-OK hardware
 * result that reports no changes and no missing channels, so callers get a neutral result without
 * running a check.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using torneTec.HostCoreServer.HWSystem.Hil.Download;
using torneTec.HostCoreServer.HWSystem.Hil.Download.Interfaces;

using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.HardwareDeviceAccess;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    internal class CompatibilityCheckResult
    {
        /// <summary>
        /// Private singleton IResult that reports no incompatibility, no changes and no missing
        /// channels; each collection getter returns a new empty array.
        /// </summary>
        private class AllOkResult : IResult
        {
            internal static readonly AllOkResult Instance = new AllOkResult();

            public IEnumerable<string> ChannelsWithChangedInternalLoad
            {
                get
                {
                    return new string[0];
                }
            }
            public IEnumerable<string> ChannelsWithChangedPins
            {
                get
                {
                    return new string[0];
                }
            }
            public bool HasInternalLoadChanged
            {
                get
                {
                    return false;
                }
            }
            public bool HasOutputPinsChanged
            {
                get
                {
                    return false;
                }
            }
            public bool Incompatible
            {
                get
                {
                    return false;
                }
            }
            public bool IsPatchingNeeded
            {
                get
                {
                    return false;
                }
            }
            public IEnumerable<string> MissingChannels
            {
                get
                {
                    return new string[0];
                }
            }
            public IEnumerable<KeyValuePair<string, string>> ChannelsWithChangedAddress
            {
                get
                {
                    return new KeyValuePair<string, string>[0];
                }
            }
            /// <summary>
            /// The private constructor keeps Instance the only object of this type.
            /// </summary>
            private AllOkResult()
            {
            }
        }
        private readonly IResult hwCheckResult;
        private readonly FiuConfigCheckResult fiuCheckResult;
        private readonly HardwareCompatibilityStates compatibilityStates;

        internal static CompatibilityCheckResult CreateDefault()
        {
            // Starts from None, so the constructor turns it into IsCompatible as long as the new
            // FiuConfigCheckResult reports no internal load rejection changes.
            return new CompatibilityCheckResult(AllOkResult.Instance, new FiuConfigCheckResult(), HardwareCompatibilityStates.None);
        }
        /// <summary>
        /// Both check results are dereferenced here, so neither may be null; the caller's state is
        /// kept, and flags are only ever added to it.
        /// </summary>
        internal CompatibilityCheckResult(IResult hwCheckResult, FiuConfigCheckResult fiuCheckResult, HardwareCompatibilityStates state)
        {
            this.hwCheckResult = hwCheckResult;
            this.fiuCheckResult = fiuCheckResult;

            compatibilityStates = state;

            if (hwCheckResult.Incompatible)
            {
                compatibilityStates |= HardwareCompatibilityStates.Incompatible;
            }

            // Changed output pins or a changed internal load require relinking; the FIU check
            // below can set the same flag.
            if (hwCheckResult.HasOutputPinsChanged || hwCheckResult.HasInternalLoadChanged)
            {
                compatibilityStates |= HardwareCompatibilityStates.IsRelinkingNeeded;
            }

            // Patching counts only when some missing channel is not DS_IO_NONE. For example, if
            // the only missing channel is DS_IO_NONE, IsPatchingNeeded stays unset; a single other
            // channel name sets it, and the loop stops at that first match.
            if (hwCheckResult.IsPatchingNeeded)
            {
                foreach (string channelName in hwCheckResult.MissingChannels)
                {
                    if (channelName != DownloadPlugin_SmartHiL.DS_IO_NONE)
                    {
                        compatibilityStates |= HardwareCompatibilityStates.IsPatchingNeeded;
                        break;
                    }
                }
            }

            if (fiuCheckResult.HasInternalLoadRejectionChanges)
            {
                compatibilityStates |= HardwareCompatibilityStates.IsRelinkingNeeded;
            }

            // IsCompatible is set only when no flag was passed in or added, so a caller-supplied
            // state is never combined with it here.
            if (compatibilityStates == HardwareCompatibilityStates.None)
            {
                compatibilityStates = HardwareCompatibilityStates.IsCompatible;
            }
        }

        /// <summary>
        /// Fixed after construction, because the field is readonly and only the constructor writes
        /// it.
        /// </summary>
        internal HardwareCompatibilityStates CompatibilityStates
        {
            get
            {
                return compatibilityStates;
            }
        }

        internal IResult HwCheckResult
        {
            get
            {
                return hwCheckResult;
            }
        }

        internal FiuConfigCheckResult FiuCheckResult
        {
            get
            {
                return fiuCheckResult;
            }
        }
    }
}
