/*
 * Reads the rest of an .rta file from a reader in one of two layouts, and registers the
 * application binaries and extra files it finds through the base-class add methods. It also keeps
 * access-restriction handles for application parts on a device. ApplicationInfo2 allows exactly
 * one unnumbered binary, and ApplicationInfo3 allows numbered binaries and files with an optional
 * number. Both parse each section's key entries through RtaInfo.ReadSection and TryGetEntry.
 * ApplicationRestrictionHandle holds one restriction handle per part id, replaces them on each
 * Granted call and releases them when disposed.
 */
using torneTec.HostCoreServer.HardwareDeviceAccess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// a class for .rta files with a single application binary.
    /// </summary>
    internal class ApplicationInfo2 : ApplicationInfoBase
    {
        internal ApplicationInfo2(string rtaFile, string tmpDir, StreamReader reader)
        {
            // The binary and files are held locally and added only after the loop, so an input
            // with no binary section throws before anything is registered with the base class.
            RtaApplicationBinary? applicationBinary = null;
            List<RtaAdditionalFile> additionalFiles = new List<RtaAdditionalFile>();
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                // Each line read here must be exactly a section header, and any other line, blank
                // ones included, throws. The section parsers read from the same reader, so the
                // loop resumes with whatever line follows what they consumed.
                switch (line)
                {
                    case RtaInfo.BinarySection:
                        // A second binary section is rejected, since this layout describes a
                        // single application.
                        if (applicationBinary != null)
                            throw new Exception();
                        var tmpApplicationBinary = ParseApplicationBinarySection(reader);
                        tmpApplicationBinary.SetFileInfo(rtaFile, tmpDir);
                        applicationBinary = tmpApplicationBinary;
                        break;
                    case RtaInfo.FileSection:
                        var tmpAdditionalFile = ParseAdditionalFileSection(reader);
                        tmpAdditionalFile.SetFileInfo(rtaFile, tmpDir);
                        additionalFiles.Add(tmpAdditionalFile);
                        break;
                    default:
                        throw new Exception();
                }
            }
            // An empty stream also ends up here and throws.
            if (applicationBinary == null)
                throw new Exception();
            AddApplicationBinary(applicationBinary);
            foreach (var additionalFile in additionalFiles)
            {
                AddDownloadFileInfo(additionalFile);
            }
        }

        private static RtaApplicationBinary ParseApplicationBinarySection(StreamReader reader)
        {
            var lines = RtaInfo.ReadSection(reader);
            // Only the binary entry is required in this layout, and no number, id or name is read.
            if (RtaInfo.TryGetEntry(RtaInfo.BinaryPrefix, lines, out var imageFile))
                return new RtaApplicationBinary(imageFile);

            throw new BuildResultAccessException("Error while reading .rta application image file information.");
        }
        private static RtaAdditionalFile ParseAdditionalFileSection(StreamReader reader)
        {
            var lines = RtaInfo.ReadSection(reader);
            // The &= operator always evaluates its right side, so every lookup runs. Name, path
            // and type are required, and a missing one, such as no path entry, leaves ret false
            // and throws. The description result is ignored, so it is optional.
            var ret = true;
            ret &= RtaInfo.TryGetEntry(RtaInfo.FileNamePrefix, lines, out var name);
            ret &= RtaInfo.TryGetEntry(RtaInfo.FilePathPrefix, lines, out var path);
            ret &= RtaInfo.TryGetEntry(RtaInfo.FileTypePrefix, lines, out var type);
            RtaInfo.TryGetEntry(RtaInfo.FileDescriptionPrefix, lines, out var description);
            if (ret)
                return new RtaAdditionalFile(1, name, path, type, description);

            throw new BuildResultAccessException("Error while reading .rta file information.");
        }
    }

    /// <summary>
    /// a class for .rta files with numbered application binaries.
    /// </summary>
    internal class ApplicationInfo3 : ApplicationInfoBase
    {
        internal ApplicationInfo3(string rtaFile, string tmpDir, StreamReader reader)
        {
            // Binaries and files are added to the base class as soon as each is parsed, in file
            // order. A later failure therefore throws after earlier entries were already added.
            // Repeated binary sections are not rejected here.
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                switch (line)
                {
                    case RtaInfo.BinarySection:
                        RtaApplicationBinary tmpApplicationBinary = ParseApplicationBinarySection(reader);
                        tmpApplicationBinary.SetFileInfo(rtaFile, tmpDir);
                        AddApplicationBinary(tmpApplicationBinary);
                        break;
                    case RtaInfo.FileSection:
                        var tmpAdditionalFile = ParseAdditionalFileSection(reader);
                        tmpAdditionalFile.SetFileInfo(rtaFile, tmpDir);
                        AddDownloadFileInfo(tmpAdditionalFile);
                        break;
                    default:
                        throw new Exception();
                }
            }
            // Rejects input for which the base class reports zero applications once all sections
            // are read.
            if (NumberOfApplications == 0)
                throw new Exception();
        }

        private static RtaApplicationBinary ParseApplicationBinarySection(StreamReader reader)
        {
            var lines = RtaInfo.ReadSection(reader);
            var ret = true;
            // All four entries are required, and the number must parse as an unsigned integer. For
            // example, "3" gives 3, while "abc" or "-1" leaves ret false and throws. When the
            // number entry is missing, the parse fails as well.
            ret &= RtaInfo.TryGetEntry(RtaInfo.ApplicationNumberPrefix, lines, out var numberStr);
            ret &= RtaInfo.TryGetEntry(RtaInfo.BinaryPrefix, lines, out var imageFile);
            ret &= RtaInfo.TryGetEntry(RtaInfo.FileNamePrefix, lines, out var name);
            ret &= RtaInfo.TryGetEntry(RtaInfo.IdPrefix, lines, out var id);
            ret &= uint.TryParse(numberStr, out var number);
            if (ret)
                return new RtaApplicationBinary(number, id, imageFile, name);

            throw new BuildResultAccessException("Error while reading .rta application image file information.");
        }
        private static RtaAdditionalFile ParseAdditionalFileSection(StreamReader reader)
        {
            var lines = RtaInfo.ReadSection(reader);
            var ret = true;
            // Stays null when the section has no application-number entry. An entry that is
            // present but not a valid unsigned integer makes ret false and throws.
            uint? number = null;
            string? numberStr;
            ret &= RtaInfo.TryGetEntry(RtaInfo.FileNamePrefix, lines, out var name);
            ret &= RtaInfo.TryGetEntry(RtaInfo.FilePathPrefix, lines, out var path);
            ret &= RtaInfo.TryGetEntry(RtaInfo.FileTypePrefix, lines, out var type);
            RtaInfo.TryGetEntry(RtaInfo.FileDescriptionPrefix, lines, out var description);
            if (RtaInfo.TryGetEntry(RtaInfo.ApplicationNumberPrefix, lines, out numberStr))
            {
                ret &= uint.TryParse(numberStr, out var u);
                number = u;
            }
            if (ret)
                return new RtaAdditionalFile(number, name, path, type, description);

            throw new BuildResultAccessException("Error while reading .rta file information.");
        }
    }

    /// <summary>
    /// the responsible class to handle the access-control
    /// restrictions of the applications appparts.
    /// </summary>
    internal class ApplicationRestrictionHandle : IDisposable
    {
        /// <summary>
        /// Set to null on disposal.
        /// </summary>
        private IHimDeviceHandle? deviceHandle;

        /// <summary>
        /// Copied into a new list in the constructor, so later changes to the caller's sequence do
        /// not affect which parts Granted processes or their order.
        /// </summary>
        private List<uint> appPartIds;

        /// <summary>
        /// Empty until Granted runs, which adds an entry for each part id it processes.
        /// </summary>
        private Dictionary<uint, IHimAccessRestrictionHandle?> restrictionHandles;

        private bool disposed;

        /// <summary>
        /// constructor of <see cref="ApplicationRestrictionHandle"/> class.
        /// </summary>
        /// <param name="deviceHandle">an IHimDeviceHandle object.</param>
        /// <param name="appPartIds">a collection of application part ids.</param>
        internal ApplicationRestrictionHandle(IHimDeviceHandle deviceHandle, IEnumerable<uint> appPartIds)
        {
            this.deviceHandle = deviceHandle;
            restrictionHandles = new Dictionary<uint, IHimAccessRestrictionHandle?>();
            this.appPartIds = new List<uint>(appPartIds);
        }

        /// <summary>
        /// constructor of <see cref="ApplicationRestrictionHandle"/> class.
        /// </summary>
        /// <param name="deviceHandle">an IHimDeviceHandle object.</param>
        /// <param name="app">an application, which contains application parts.</param>
        internal ApplicationRestrictionHandle(IHimDeviceHandle deviceHandle, SmartHiLApplication app)
            : this(deviceHandle, from appPart in app.ApplicationParts select appPart.RuntimeId)
        {

        }

        /// <summary>
        /// destructor of <see cref="ApplicationRestrictionHandle"/> class.
        /// </summary>
        ~ApplicationRestrictionHandle()
        {
            // The finalizer takes the same path as Dispose, so the flag does not change what is
            // released.
            Dispose(false);
        }

        /// <summary>
        /// disposes the restriction handle(s).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// disposes the restriction handle(s) with a disposing information.
        /// </summary>
        /// <param name="disposing">a value, which determines that managed ressources should be disposed as well.</param>
        private void Dispose(bool disposing)
        {
            // The lock and the disposed flag make sure the restriction handles are disposed at
            // most once, even if Dispose and the finalizer run concurrently or Dispose is called
            // again.
            lock (this)
            {
                if (!disposed)
                {
                    foreach (var handle in restrictionHandles.Values)
                    {
                        if (handle != null)
                            handle.Dispose();
                    }
                    // The device handle is only dropped, not disposed, because it is supplied by
                    // the caller.
                    deviceHandle = null;
                    disposed = true;
                }
            }
        }

        /// <summary>
        /// gets the access-control restriction handle based on an application part id.
        /// </summary>
        /// <param name="appPartId">An Application part id.</param>
        /// <returns>an implementation of <see cref="IHimAccessRestrictionHandle"/>.</returns>
        internal IHimAccessRestrictionHandle? GetHandle(uint appPartId)
        {
            // The dictionary indexer throws KeyNotFoundException for any id that Granted has not
            // yet reached, so Granted must run first.
            return restrictionHandles[appPartId];
        }

        /// <summary>
        /// grants the access-control restriction.
        /// </summary>
        /// <param name="level">An access-control restriction level.</param>
        /// <returns>true if access-control restriction was successfully grantened; otherwise false.</returns>
        internal bool Granted(HimAccessRestrictionLevelAp level)
        {
            // The results of all SetLevel calls are ANDed together, so one failing part makes the
            // result false while later parts are still processed. A DeviceAccessException stops
            // the loop and returns false, and parts not yet reached keep their earlier handles.
            bool ret = true;
            try
            {
                foreach (var appPartId in appPartIds)
                {
                    // Any handle from an earlier call for the same part is disposed before it is
                    // replaced. For example, granting parts 5 and 7 twice creates two handles,
                    // then disposes both and creates two new ones.
                    restrictionHandles.GetValueOrDefault(appPartId)?.Dispose();
                    // This must not run after disposal, because deviceHandle is null by then.
                    var restrictionHandle = deviceHandle.CreateAccessRestrictionHandle();
                    // The handle is stored before SetLevel is called, so it is still tracked and
                    // later disposed even if SetLevel throws.
                    restrictionHandles[appPartId] = restrictionHandle;
                    ret &= restrictionHandle.SetLevel(level, appPartId);
                }

            }
            catch (DeviceAccessException)
            {
                ret = false;
            }
            return ret;
        }
    }
}
