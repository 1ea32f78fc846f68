using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;

using torneTec.Common.AssemblyLoader;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.Common.MessageHandler.MessageWrapper;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.DownloadManagement.Messages;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.HWSystem.Hil.Download.Interfaces;
using System.Text.RegularExpressions;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// Wraps one .rta archive for download. Download reads rtaInfo, addressesWithFiu and
    /// fiuConfigurationEntries without loading them. So the archive index must be read first,
    /// through PrepareForDownload, Matches or NumberOfApplicationParts. CheckHardwareCompatibility
    /// must also run before Download on the same instance.
    /// </summary>
    internal class RtaBuildResult : IBuildResult
    {
        /// <summary>
        /// Selects the IDeserializer whose SerializerAttribute carries this name when the .htf
        /// topology is read.
        /// </summary>
        private const string SystemName = "SmartHil";

        /// <summary>
        /// The file name of the info.application file that describes the .rta content.
        /// </summary>
        internal const string InfoApplicationEntry = "info.application";

        /// <summary>
        /// THe file name of the ResourceTable.map file that maps compile time signal names to IoC addresses and ranges.
        /// </summary>
        internal const string ResourceTableEntry = "ResourceTable.map";

        /// <summary>
        /// The file name of the HardwareTopology.htf that defines which modules need to be connected.
        /// </summary>
        internal const string HardwareTopologyEntry = "HardwareTopology.htf";

        private readonly string rtaFile;
        private readonly string appName;

        /// <summary>
        /// These fields are filled lazily by ReadRtaFile, CreateTopology and LoadFiuConfiguration.
        /// They stay null until the matching step has run.
        /// </summary>
        private IRtaInfo rtaInfo;
        private string tmpDir;
        private ITopology topology;
        private List<FiuConfigEntry> fiuConfigurationEntries;
        private HashSet<string> addressesWithFiu;

        private bool disposed;

        internal RtaBuildResult(string rtaFile)
        {
            this.rtaFile = rtaFile;
            // The temporary directory is created here, even if the archive is never read. Dispose
            // is what removes it again.
            this.tmpDir = ZipFileHelper.CreateTmpDir();
            this.appName = Path.GetFileNameWithoutExtension(this.rtaFile);
        }

        /// <summary>
        /// The finalizer also deletes the directory. Dispose(bool) ignores the disposing flag
        /// because a directory on disk is not a managed object.
        /// </summary>
        ~RtaBuildResult()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // 11.11.2016 Story(24391): Cleanup needed for .rta files because we unpack them.
                if (tmpDir != null)
                {
                    // Delete failures are only reported, so Dispose and the finalizer never throw
                    // for I/O or access errors. disposed is still set, so no second attempt is
                    // made.
                    try
                    {
                        if (Directory.Exists(tmpDir))
                        {
                            Directory.Delete(tmpDir, true);
                        }
                    }
                    catch (IOException)
                    {
                        // 11.11.2016 Don't even be verbose here. It doesn't matter much.
                        DownloadPlugin_SmartHiL.SubmitMessage(new ClearTmpFailedMsg());
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // 11.11.2016 Don't even be verbose here. It doesn't matter much.
                        DownloadPlugin_SmartHiL.SubmitMessage(new ClearTmpFailedMsg());
                    }
                }

                disposed = true;
            }
        }

        /// <inheritdoc/>
        string IBuildResult.ApplicationName { get { return this.appName; } }

        /// <inheritdoc/>
        string IBuildResult.HostSourcePath { get { return this.rtaFile; } }

        /// <inheritdoc/>
        int IBuildResult.NumberOfApplicationParts
        {
            get
            {
                // The first access reads the archive index and can throw
                // BuildResultAccessException.
                this.ReadRtaFile();
                return this.rtaInfo.NumberOfApplications;
            }
        }

        /// <inheritdoc/>
        bool IBuildResult.PrepareForDownload()
        {
            // Read the index now, so that a broken archive fails the session that holds the device.
            this.ReadRtaFile();
            // Apart from an exception from ReadRtaFile, this always returns true.
            return true;
        }

        /// <inheritdoc/>
        bool IBuildResult.Matches(SmartHiLApplication loadedApp)
        {
            this.ReadRtaFile();
            // 11.11.2016 Story(24391): Tolerate old .rta archives that might miss IDs.
            var parts = loadedApp.ApplicationParts.ToDictionary(
                p => string.IsNullOrEmpty(p.Id) ? Guid.NewGuid().ToString() : p.Id, p => p);
            // ID-less loaded parts get a fresh GUID key. Several of them therefore don't collide
            // in ToDictionary, but they still count toward the total. Duplicate non-empty IDs
            // still make ToDictionary throw.
            if (parts.Count != this.rtaInfo.NumberOfApplications)
            {
                return false;
            }

            foreach (var part in rtaInfo.ApplicationBinaries)
            {
                // 11.11.2016 Story(24391): Old .rta archives might have missing IDs.
                if (string.IsNullOrEmpty(part.Id))
                {
                    // ... then the decision is based on name + build date.
                    var found = false;
                    foreach (var kvp in parts)
                    {
                        // The loaded name is compared without its extension, and the build dates
                        // must be equal. A matched entry is not removed, so two ID-less archive
                        // parts may both match the same loaded part.
                        if (Path.GetFileNameWithoutExtension(kvp.Value.Name) == part.Name &&
                            kvp.Value.BuildDate == part.BuildDate)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        continue;
                    }

                    return false;
                }

                // Removing the key means each ID is consumed once. Together with the count check,
                // a repeated archive ID cannot match the same loaded part twice.
                if (!parts.Remove(part.Id))
                {
                    return false;
                }
            }

            return true;
        }

        /// <inheritdoc/>
        bool IBuildResult.ConflictsWith(SmartHiLApplication loadedApp)
        {
            // 11.11.2016 Story(24391): Rebuilds a never accepted (if there are such things for .rta).
            return true;
        }

        /// <inheritdoc/>
        CompatibilityCheckResult IBuildResult.CheckHardwareCompatibility(IHimDeviceHandle deviceHandle,
            ITopology targetTopology, ITopologyComparer comparer)
        {
            // The checker is created by type name at run time.
            var downloadCompatibilityCheck = AssemblyLoad.CreateObjectFromAssemblyEx<IDownloadCompatibilityCheck>(
                "torneTec.HostCoreServer.HWSystem.CompatibilityCheck.Download.CompatibilityCheck", string.Empty);

            // rtaInfo must already be loaded here, since this method does not call ReadRtaFile.
            List<string> allRequiredResources = new List<string>();
            // 11.11.2016 Story(24391): Concatenate the iocnet addresses to one list.
            foreach (var appPart in rtaInfo.ApplicationBinaries)
            {
                allRequiredResources.AddRange(appPart.RequiredResources);
            }

            // 11.11.2016 Story(24391): The topology serves as an IResource.
            this.CreateTopology();

            var compatibilityStates = HardwareCompatibilityStates.Empty;

            var hwCheckResult = downloadCompatibilityCheck.Check(topology, targetTopology, allRequiredResources, comparer);
            // Must run before Download. It fills fiuConfigurationEntries and addressesWithFiu,
            // which IsPatchRequired, CalculateResourcePatches and the FIU counting all read.
            this.LoadFiuConfiguration();
            var fiuCheckResult = FiuConfigCheck.Check(targetTopology, fiuConfigurationEntries);

            // 11.11.2016 Story(24391): Enough cores?
            var coreCount = deviceHandle.ApplicationControl.GetSystemCoreIDs(CoreSelection.All).Count();
            // Each application part needs at least one core. For example, 3 parts on a 2-core
            // system marks the target inconsistent without stopping the check.
            if (this.rtaInfo.NumberOfApplications > coreCount)
            {
                DownloadPlugin_SmartHiL.SubmitMessage(
                    new NotEnoughCoresMsg(this.rtaInfo.NumberOfApplications + 1));

                compatibilityStates |= HardwareCompatibilityStates.InconsistentTarget;
            }

            CompatibilityCheckResult checkResult = new CompatibilityCheckResult(hwCheckResult, fiuCheckResult, compatibilityStates);

            // 15.11.2016 We need to store the new patch information. But we don't know, which
            // resources have changed yet. Therefore we copy the information of all resources
            // into all application parts. This shouldn't harm because only existing resource entries
            // are considered later on.
            foreach (var part in this.rtaInfo.ApplicationBinaries)
            {
                // Every part receives every changed address. Entries for resources a part does not
                // use are carried along as well.
                part.SetPatchInformation(hwCheckResult.ChannelsWithChangedAddress);
            }

            this.AppendPatchMessages(checkResult, comparer);

            // 11.11.2016 Story(24391): Done.
            return checkResult;
        }

        /// <inheritdoc/>
        bool IBuildResult.Download(IHimDeviceHandle deviceHandle, ISteerer steerer, out SmartHiLApplication app)
        {
            // One timestamp is taken so that all parts of the archive get the same LoadDate.
            DateTime date = DateTime.UtcNow;

            // 11.11.2016 Story(24391): Register an empty group for RTA application
            // to get a unique ID for it.
            var indexToId = deviceHandle.ApplicationControl.RegisterNew(
                rtaInfo.ApplicationBinaries.Select(appPart => appPart.Index));

            // 11.11.2016 Story(24391): Get the ID of the group.
            var groupData = SmartHiLDevice.GetGroupMemberData(deviceHandle, indexToId.First().Value);
            // All registered parts share one covering group, so the group data of the first member
            // is enough.
            var groupId = groupData.CoveringGroupID;
            // Keys are the device-side IDs returned by RegisterNew. An index missing from
            // indexToId throws KeyNotFoundException.
            var appPartsById = rtaInfo.ApplicationBinaries.ToDictionary(appPart => indexToId[appPart.Index], appPart => appPart);
            app = new SmartHiLApplication(groupId, groupData.MembersCount, deviceHandle);

            // 11.11.2016 Story(24391): Create application part objects.
            foreach (var kvp in appPartsById)
            {
                // The part object is created with the device ID but stored in app under the
                // archive index.
                SmartHiLApplication.Part appPart = new SmartHiLApplication.Part(kvp.Key, kvp.Value.Index, app);
                appPart.SetMetaData(kvp.Value.Id, kvp.Value.Name, kvp.Value.BuildDate, this.appName, this.rtaFile);
                app[kvp.Value.Index] = appPart;
            }

            // Access restrictions are held only for the parts registered above and are released
            // when this block ends, also on exceptions.
            using (var restriction = new ApplicationRestrictionHandle(deviceHandle, appPartsById.Keys))
            {
                int requiredFiuCount;
                if (restriction.Granted(HimAccessRestrictionLevelAp.Download))
                {
                    // 11.11.2016 Story(24391): Needed for the ResourceTable.map patch.
                    var checkResult = (CompatibilityCheckResult)steerer.Query(DownloadPlugin_SmartHiL.SteererCommand.CheckResultQuery);
                    // The casts throw if the steerer answers with null or another type.
                    bool patchOptionalChannels = (bool)steerer.Query(DownloadPlugin_SmartHiL.SteererCommand.PatchDivergingChannelsQuery);

                    HashSet<string> simulatedRequirements;
                    var resourcePatches = CalculateResourcePatches(appPartsById, checkResult, patchOptionalChannels,
                        out simulatedRequirements);

                    // 11.11.2016 Story(24391): Compute number of fiu instances.
                    var totalRequiredFiuCount = 0;
                    // 27.11.2017 Story(21426): Calculate if fiu functionality is needed.
                    var fiuNeeded = false;
                    var requiredFiuCountByAppId = new Dictionary<uint, int>();
                    foreach (var kvp in appPartsById)
                    {
                        requiredFiuCount = 0;
                        // Functions that are simulated are excluded, so they neither need nor
                        // enable an FIU.
                        foreach (var req in kvp.Value.Requirements.Where(req => !simulatedRequirements.Contains(req)))
                        {
                            // A requirement counts as one FIU unless one of its resources is
                            // DS_IO_NONE. For example, resources [A, DS_IO_NONE] give 0, and
                            // resources [A, B] give 1.
                            var requiresFiu = true;
                            var reqWithFiu = false;
                            foreach (var resource in kvp.Value.GetRequiredResources(req))
                            {
                                // 26.11.2017 Story(21426): Bypassing signals do not need fiu.
                                if (resource == DownloadPlugin_SmartHiL.DS_IO_NONE)
                                {
                                    requiresFiu = false;
                                }
                                else if (!reqWithFiu)
                                {
                                    // 27.11.2017 Story(21426): Signal is required if one of the requirements needs it.
                                    reqWithFiu = addressesWithFiu.Contains(resource);
                                }
                            }

                            if (requiresFiu)
                            {
                                requiredFiuCount++;
                            }

                            // FIU functionality is requested only if some counted or uncounted
                            // requirement touches an address listed in the FIU configuration.
                            // Otherwise zero FIUs are asked for.
                            fiuNeeded |= reqWithFiu;
                        }

                        requiredFiuCountByAppId.Add(kvp.Key, requiredFiuCount);
                        totalRequiredFiuCount += requiredFiuCount;
                    }

                    // 27.11.2017 Story(21426): Only use as many as are needed.
                    var fiuGroups = FiuConfigAccess.GetFiuGroups(fiuNeeded ? totalRequiredFiuCount : 0);
                    // -1 means no FIU group has been licensed yet. Groups are applied in order,
                    // and the count of the last group that succeeded is kept. The first failure
                    // stops the loop. With no license at all it reports NoFiuLicense; otherwise it
                    // reports how many were wanted versus granted. If there are no groups, -1 is
                    // what gets passed on.
                    requiredFiuCount = -1;
                    foreach (var fiuGroup in fiuGroups.Second)
                    {
                        if (LManager.ApplyComplex(fiuGroup.Second))
                        {
                            requiredFiuCount = fiuGroup.First;
                        }
                        else if (requiredFiuCount == -1)
                        {
                            DownloadPlugin_SmartHiL.SubmitMessage(new NoFiuLicenseMsg());
                            break;
                        }
                        else
                        {
                            DownloadPlugin_SmartHiL.SubmitMessage(new InsufficientFiuLicenseMsg(fiuGroups.First, requiredFiuCount));
                            break;
                        }
                    }

                    // The finally block disposes every FIU group, applied or not, even when
                    // loading a part throws.
                    try
                    {
                        // 11.11.2016 Story(24391): Load application, application files.
                        foreach (var kvp in appPartsById)
                        {
                            var appId = kvp.Key;
                            steerer.Info(DownloadPlugin_SmartHiL.SteererCommand.ProgressInfo, string.Format(DownloadPlugin_SmartHiL.Culture,
                                TextResources.LoadingApplicationProgressMsg, kvp.Value.Name));

                            var appInfo = new ApplicationInfo();
                            appInfo.Id = kvp.Value.Id;
                            appInfo.BuildDate = kvp.Value.BuildDate;
                            appInfo.LoadDate = date;
                            appInfo.GroupName = this.appName;
                            appInfo.Path = this.rtaFile;

                            // Each part uses its own handle from the restriction; the device calls
                            // below all need it.
                            var applicationHandle = restriction.GetHandle(appId);
                            deviceHandle.ApplicationControl.SetInformation(appId, appInfo, applicationHandle);
                            // 26.01.2017 Story(21426): Set FIU count and license count.
                            deviceHandle.ApplicationControl.SetFailureSimulationInformation(appId,
                                requiredFiuCountByAppId[appId], requiredFiuCount, applicationHandle);

                            // 15.11.2016 Custom mapping and manual selection should not be used together.
                            var coreIds = steerer.Query<IEnumerable<uint>>(DownloadPlugin_SmartHiL.SteererCommand.CoreMappingQuery, kvp.Value.Name);
                            // Without a core mapping the download stops. Parts handled in earlier
                            // iterations have already been configured and loaded.
                            if (coreIds == null)
                            {
                                DownloadPlugin_SmartHiL.SubmitMessage(
                                    new CoreMappingFailedMsg(kvp.Value.Name));
                                throw new DownloadException();
                            }

                            // 11.11.2016 Story(24391): Assign core (= assign core ID to application).
                            deviceHandle.ApplicationControl.AssignCoreIDs(appId, coreIds, applicationHandle);

                            // 11.11.2016 Story(24391): Do a "patch" of the RTA archive (not the app archives,
                            // since there is no change in an application binary). In fact, only the ResourceTable.map
                            // is patched.
                            if (IsPatchRequired(checkResult, patchOptionalChannels) && resourcePatches[appId].Count != 0)
                            {
                                // The list holds an entry for every required resource of the part,
                                // not only changed ones. Count != 0 therefore only skips parts
                                // without any resources.
                                deviceHandle.ApplicationControl.SetResourceMappingTable(appId, DownloadPlugin_SmartHiL.RESOURCE_MAP,
                                    resourcePatches[appId], applicationHandle);
                            }

                            // 11.11.2016 Story(24391): Load the application binary.
                            deviceHandle.ApplicationControl.Load(appId, ApplicationTarget.Target, kvp.Value.GetFile(), applicationHandle);

                            // 17.01.2018 New FIU file
                            foreach (var additionalFile in rtaInfo.GetAdditionalFiles(kvp.Value))
                            {
                                // Additional files are loaded only after the part's binary.
                                deviceHandle.ApplicationControl.LoadAdditionalFile(appId,
                                                                                   additionalFile.GetFile(),
                                                                                   additionalFile.Name,
                                                                                   additionalFile.Description,
                                                                                   additionalFile.FileType,
                                                                                   true,
                                                                                   applicationHandle);
                            }
                        }
                    }
                    finally
                    {
                        foreach (var fiuGroup in fiuGroups.Second)
                        {
                            fiuGroup.Second.Dispose();
                        }
                    }
                }
                else
                {
                    // app has already been assigned and filled with parts, but nothing was sent to
                    // the device.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Loads the rta index into the memory.
        /// </summary>
        private void ReadRtaFile()
        {
            // The index is loaded once. After a failure rtaInfo stays null, so the next call tries
            // again.
            if (rtaInfo == null)
            {
                try
                {
                    using (Stream indexFile = ZipFileHelper.GetStreamFromZipEntry(this.rtaFile, InfoApplicationEntry))
                    {
                        // Extracted content goes to tmpDir, which Dispose deletes recursively.
                        rtaInfo = RtaInfo.Get(indexFile, this.rtaFile, this.tmpDir);
                    }
                }
                catch (Exception e)
                {
                    DownloadPlugin_SmartHiL.SubmitMessage(new RtaIndexError(this.rtaFile));
                    throw new BuildResultAccessException("Error while reading .rta index.", e);
                }
            }
        }

        /// <summary>
        /// Loads the hardware topology into the memory and instances it as a ITopology.
        /// </summary>
        private void CreateTopology()
        {
            try
            {
                IDeserializer deserializer =
                    AssemblyLoad.CreateObjectHavingAttribute<IDeserializer>(new SerializerAttribute(SystemName));

                using (Stream htfFile = ZipFileHelper.GetStreamFromZipEntry(this.rtaFile, HardwareTopologyEntry))
                {
                    // Each call replaces the previous topology. On failure it is reset to null
                    // before rethrowing.
                    topology = deserializer.Deserialize(htfFile);
                }
            }
            catch (Exception e)
            {
                DownloadPlugin_SmartHiL.SubmitMessage(new RtaTopologyAccessError(this.rtaFile));
                topology = null;
                throw new BuildResultAccessException("Error while loading the hardware topology.", e);
            }
        }

        /// <summary>
        /// Loads the fiuconfig.csv resources.
        /// </summary>
        private void LoadFiuConfiguration()
        {
            try
            {
                // 27.11.2017 Story(21426): Additional column for required FIUs.
                FiuConfigAccess.ParseSignalListOfFiuConfigurationCsv(this, out fiuConfigurationEntries);
                // All IocNet addresses of all FIU entries are collected, whether or not the entry
                // has load rejection changes.
                this.addressesWithFiu = new HashSet<string>(
                    fiuConfigurationEntries.SelectMany(entry => entry.IocNetAddresses.Values));
            }
            catch (Exception e)
            {
                DownloadPlugin_SmartHiL.SubmitMessage(new RtaFiuAccessError(this.rtaFile));
                fiuConfigurationEntries = null;
                throw new BuildResultAccessException("Error while loading the FIU configuration.", e);
            }
        }

        /// <summary>
        /// Checks if any signals need to be connected.
        /// </summary>
        /// <param name="checkResult">The current was check result.</param>
        /// <param name="patchOptionalChannels">Should optional signals be considered? (Simulation should not be influenced by configuration.)</param>
        /// <returns><see langword="true"/> if required or optional signals need to be connected.</returns>
        private bool IsPatchRequired(CompatibilityCheckResult checkResult, bool patchOptionalChannels)
        {
            // An output pin change alone forces a patch. An internal load change only counts when
            // optional channels are patched.
            if (checkResult.HwCheckResult.IsPatchingNeeded)
            {
                return true;
            }

            if (checkResult.HwCheckResult.HasOutputPinsChanged ||
                (checkResult.HwCheckResult.HasInternalLoadChanged && patchOptionalChannels))
            {
                return true;
            }

            foreach (var entry in fiuConfigurationEntries)
            {
                if (entry.HasLoadRejectionChanges)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calculates the addresses that need to be patched in the ResourceTable.map.
        /// </summary>
        /// <param name="appParts">The application parts of this archive.</param>
        /// <param name="checkResult">The check result of the hardware compatibility check.</param>
        /// <param name="patchOptionalChannels">Should optional signals be considered? (Simulation should not be influenced by configuration.)</param>
        /// <param name="simulatedRequirements">The requirements that should be simulased, since they are connected to dangling signals.</param>
        /// <returns>A dictionary where the key is an application id and the value is a list of functions and addresses.</returns>
        private Dictionary<uint, List<string>> CalculateResourcePatches(
            Dictionary<uint, RtaApplicationBinary> appParts, CompatibilityCheckResult checkResult,
            bool patchOptionalChannels, out HashSet<string> simulatedRequirements)
        {
            // 15.11.2016 Story(24391): Store all functions connected to dangling signals.
            var simulatedFunctions = new HashSet<string>();
            var patchEntries = new Dictionary<string, string>();

            Action<string> simulateFunction = iocNetAddress =>
                    {
                        // 15.11.2016 Story(24391): Find function that requires something at this address.
                        string requiredFunction;
                        foreach (var appPart in appParts.Values)
                        {
                            if (appPart.TryGetRequirementForResource(iocNetAddress, out requiredFunction))
                            {
                                simulatedFunctions.Add(requiredFunction);

                                // 15.11.2016 Story(24391): Simulated functions use the dangling adress.
                                foreach (var req in appPart.GetRequiredResources(requiredFunction))
                                {
                                    var reqMatch = Regex.Match(req, @"(.*)/\*<properties><id>(.*)</id></properties>\*/");
                                    var reqId = reqMatch.Success ? reqMatch.Groups[2].Value : req;
                                    // The indexer overwrites, so a simulated DS_IO_NONE entry
                                    // replaces any earlier value for the same key.
                                    patchEntries[reqId] = DownloadPlugin_SmartHiL.DS_IO_NONE;
                                }
                            }
                        }
                    };

            if (checkResult.HwCheckResult.IsPatchingNeeded)
            {
                // 14.11.2016 Story(24391): The missing channels need special care
                // because patching is ALWAYS needed for those. Therefore simulation is required.
                // However, arrays may be patched partly. Simulation is done after the
                // connection, so there will be no dangling parts.
                foreach (var missing in checkResult.HwCheckResult.MissingChannels)
                {
                    // Missing channels are simulated before changed addresses are added. TryAdd
                    // below then leaves those DS_IO_NONE entries untouched.
                    simulateFunction(missing);
                }

                foreach (var kvp in checkResult.HwCheckResult.ChannelsWithChangedAddress)
                {
                    var newAddress = kvp.Key;
                    var backendPathAndId = kvp.Value;
                    // TryAdd keeps the first value for a key, so a changed address never replaces
                    // an existing entry.
                    patchEntries.TryAdd(newAddress, backendPathAndId);
                }
            }

            // Pin and internal load changes lead to simulation only when optional channels are
            // patched; otherwise those channels stay as built.
            if (checkResult.HwCheckResult.HasOutputPinsChanged || checkResult.HwCheckResult.HasInternalLoadChanged)
            {
                // 11.11.2016 Story(24391): Patch pin configuration.
                if (patchOptionalChannels)
                {
                    foreach (var pinsChanged in checkResult.HwCheckResult.ChannelsWithChangedPins)
                    {
                        simulateFunction(pinsChanged);
                    }

                    foreach (var internalLoadChanged in checkResult.HwCheckResult.ChannelsWithChangedInternalLoad)
                    {
                        simulateFunction(internalLoadChanged);
                    }
                }
            }

            // Entries with load rejection changes are simulated regardless of
            // patchOptionalChannels.
            foreach (var entry in fiuConfigurationEntries)
            {
                if (entry.HasLoadRejectionChanges)
                {
                    foreach (var iocNetAddress in entry.IocNetAddresses.Values)
                    {
                        simulateFunction(iocNetAddress);
                    }
                }
            }

            // 11.11.2016 Story(24391): Create a mapping table patch.
            var resourcePatches = new Dictionary<uint, List<string>>();
            // Every part gets a list, possibly empty, so Download can index resourcePatches by any
            // part ID.
            foreach (var kvp in appParts)
            {
                List<string> patch = new List<string>();
                resourcePatches[kvp.Key] = patch;

                var app = kvp.Value;
                foreach (var fun in app.Requirements)
                {
                    foreach (var req in app.GetRequiredResources(fun))
                    {
                        // Patch resources (in a ResourceTable.map) with calculated patch entires.
                        var reqMatch = Regex.Match(req, @"(.*)/\*<properties><id>(.*)</id></properties>\*/");
                        // Get rid of properties for further comparisons in order to get the right key.
                        var reqWithoutProps = reqMatch.Success ? reqMatch.Groups[2].Value : req;
                        if (!patchEntries.ContainsKey(reqWithoutProps))
                        {
                            // 11.11.2016 Story(24391): No patch entity, so there was no change.
                            // Removes the rt-lib meta data, since the user might not use it in the applicaition.
                            // Warning: We assume, that meta data always trails the I/O address!
                            patch.Add(reqMatch.Success ? reqMatch.Groups[1].Value.Trim() : req);
                        }
                        else
                        {
                            // 11.11.2016 Story(24391): There was a change which was resolved.
                            patch.Add(patchEntries[reqWithoutProps]);
                        }
                    }
                }
            }

            // One message is sent per simulated function, not per address.
            foreach (var simulated in simulatedFunctions)
            {
                DownloadPlugin_SmartHiL.SubmitMessage(new SimulationMsg(simulated));
            }

            simulatedRequirements = simulatedFunctions;
            return resourcePatches;
        }

        /// <summary>
        /// Prints patch messages in the compatibility check comparison.
        /// </summary>
        /// <param name="checkResult">The check result.</param>
        /// <param name="comparer">The comparer to use.</param>
        private void AppendPatchMessages(CompatibilityCheckResult checkResult, ITopologyComparer comparer)
        {
            // Dictionaries are used as sets, so a requirement reached by several addresses yields
            // only one message.
            var missingAddresses = new Dictionary<string, bool>();
            var divergingAddresses = new Dictionary<string, bool>();

            if (checkResult.HwCheckResult.IsPatchingNeeded)
            {
                foreach (var missing in checkResult.HwCheckResult.MissingChannels)
                {
                    // Missing channels that begin with DS_IO_NONE are bypassed signals and produce
                    // no message.
                    if (!missing.StartsWith(DownloadPlugin_SmartHiL.DS_IO_NONE))
                    {
                        // GetRequirementForAddress throws if no part references the address, which
                        // aborts the whole compatibility check.
                        missingAddresses[GetRequirementForAddress(missing)] = true;
                    }
                }
            }

            if (checkResult.HwCheckResult.HasOutputPinsChanged || checkResult.HwCheckResult.HasInternalLoadChanged)
            {
                foreach (var pinsChanged in checkResult.HwCheckResult.ChannelsWithChangedPins)
                {
                    divergingAddresses[GetRequirementForAddress(pinsChanged)] = true;
                }

                foreach (var internalLoadChanged in checkResult.HwCheckResult.ChannelsWithChangedInternalLoad)
                {
                    divergingAddresses[GetRequirementForAddress(internalLoadChanged)] = true;
                }
            }

            // The FIU check result decides whether the entries are visited. Each entry's own flag
            // then picks the addresses.
            if (checkResult.FiuCheckResult.HasInternalLoadRejectionChanges)
            {
                foreach (var entry in fiuConfigurationEntries)
                {
                    if (entry.HasLoadRejectionChanges)
                    {
                        foreach (var iocNetAddress in entry.IocNetAddresses.Values)
                        {
                            divergingAddresses[GetRequirementForAddress(iocNetAddress)] = true;
                        }
                    }
                }
            }

            foreach (var requirement in missingAddresses.Keys)
            {
                comparer.AddDifference("Message", new PatchMissingMsg(requirement), false);
            }

            foreach (var requirement in divergingAddresses.Keys)
            {
                comparer.AddDifference("Message", new PatchDivergingMsg(requirement), false);
            }
        }

        /// <summary>
        /// Searches for the requiring function from an IocNet address.
        /// </summary>
        /// <param name="resource">The IocNet address.</param>
        /// <returns>The requirement. Throws an exception, if the address is
        /// not referenced by any requirement.</returns>
        private string GetRequirementForAddress(string resource)
        {
            string requirement;
            // Parts are searched in archive order, and the first part that references the resource
            // decides.
            foreach (var part in rtaInfo.ApplicationBinaries)
            {
                if (part.TryGetRequirementForResource(resource, out requirement))
                {
                    return requirement;
                }
            }

            throw new Exception();
        }

        /// <summary>
        /// Gets the rta file.
        /// </summary>
        internal string RtaFile { get { return this.rtaFile; } }

        /// <summary>
        /// Gets the parsed .rta archive information.
        /// </summary>
        internal IRtaInfo ArchiveInfo { get { return this.rtaInfo; } }
    }
}
