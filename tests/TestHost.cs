/*
 * Gives each test an isolated harness around the download plug-in: a fresh temporary directory,
 * its own loopback address with a matching MAC, captured console output and, unless told
 * otherwise, a registered simulated device. Connect must come first, because Call, BeginSession,
 * Download and TargetDevice all work on the Plugin it sets; Subscribe must follow Connect before
 * WaitFor or Count can see events. Every plug-in call made through the harness holds the same Lock
 * object the plug-in was given. Archives and files are written into the directory, which Dispose
 * deletes after disposing the plug-in and restoring the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using Xunit;

// The simulated devices, the host's device list and the console are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.HostCoreServer.DownloadManagement.Plugins.Tests
{
    /// <summary>
    /// The download manager's part as the tests play it: a simulated SmartHiL at its own loopback address,
    /// the plug-in created for it, the host's lock around every call, and the submitted messages and events.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>The device's topology, and the archives' unless a test says otherwise.</summary>
        internal const string Topology = "1,{1},1;Ch_1_1;2;100;true\n1,{2},1;Ch_1_2;2;100;true\n2,{1},1;Ch_2_1;1;0;false\n";

        /// <summary>
        /// Used as the entry time of every archive Rta writes unless a test passes another, and as
        /// the build date of applications loaded by another host.
        /// </summary>
        internal static readonly DateTimeOffset BuildDate = new DateTimeOffset(2026, 11, 2, 10, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Used as the load date of applications set by LoadByOtherHost.
        /// </summary>
        internal static readonly DateTime LoadDate = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        private static int lastAddress = 10;
        /// <summary>
        /// Kept so Dispose can put back the writer that was in effect before this host redirected
        /// the console.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter messages = new StringWriter();
        /// <summary>
        /// The list is also the monitor that the Subscribe handler pulses and WaitFor waits on.
        /// </summary>
        private readonly List<ApplicationEventArgs> events = new List<ApplicationEventArgs>();

        internal TestHost(uint cores = 4, bool register = true)
        {
            this.Dir = Directory.CreateTempSubdirectory("smarthil-test").FullName;
            byte last = (byte)Interlocked.Increment(ref lastAddress);
            // The MAC ends in the same byte in hex, so address byte 11 gives 00:16:3E:00:00:0B.
            this.Link = new Ipv4Info(new byte[] { 127, 0, 0, last }, "00:16:3E:00:00:" + last.ToString("X2"));
            // The synchronized wrapper serialises writes from any thread into messages, which
            // Messages exposes.
            Console.SetOut(TextWriter.Synchronized(this.messages));
            if (register)
            {
                // With register false, Device stays null and no device answers at this address.
                this.Device = SimulatedSmartHiL.Register("127.0.0." + last, "SmartHiL-" + last, cores, this.WriteFile("device.htf", Topology));
            }
        }

        internal string Dir { get; }
        internal Ipv4Info Link { get; }
        internal SimulatedSmartHiL Device { get; }
        internal object Lock { get; } = new object();
        internal DownloadPlugin_SmartHiL Plugin { get; private set; }
        internal List<DownloadProgressEventArgs> Progress { get; } = new List<DownloadProgressEventArgs>();
        internal string Messages { get { return this.messages.ToString(); } }
        /// <summary>
        /// Reads the plug-in's private field by reflection, so Connect must have been called first.
        /// </summary>
        internal SmartHiLDevice TargetDevice { get { return (SmartHiLDevice)Field("targetDevice").GetValue(this.Plugin); } }

        /// <summary>Creates the plug-in for the device as the host does, with the shared or a private device handle.</summary>
        internal DownloadPlugin_SmartHiL Connect(bool privateDevice = false)
        {
            // With privateDevice the plug-in gets its own provider for this link; otherwise the
            // constructor without a provider is used.
            this.Plugin = privateDevice
                ? new DownloadPlugin_SmartHiL(this.Link, new SimulatedDeviceProvider(this.Link), this.Lock)
                : new DownloadPlugin_SmartHiL(this.Link, this.Lock);
            // Progress keeps every progress event in the order it was raised.
            this.Plugin.DownloadProgressed += (sender, e) => this.Progress.Add(e);
            return this.Plugin;
        }

        internal void Subscribe()
        {
            this.Plugin.ApplicationStateChanged += (sender, e) =>
            {
                lock (this.events)
                {
                    this.events.Add(e);
                    // Wakes any thread blocked in WaitFor so it re-checks its condition against
                    // the new list.
                    Monitor.PulseAll(this.events);
                }
            };
        }

        /// <summary>Waits until the events received so far meet the condition.</summary>
        internal void WaitFor(Func<List<ApplicationEventArgs>, bool> condition)
        {
            lock (this.events)
            {
                while (!condition(this.events))
                {
                    // Monitor.Wait releases the lock so the handler can add events; each wait
                    // allows 10 seconds since the last pulse, and a timeout fails the test.
                    Assert.True(Monitor.Wait(this.events, 10000), "Timed out waiting for application events.");
                }
            }
        }

        internal int Count(ApplicationAction action)
        {
            lock (this.events)
            {
                // Counted under the lock because the handler may add events concurrently.
                return this.events.Count(e => e.Action == action);
            }
        }

        /// <summary>Calls the plug-in while holding the download manager's lock.</summary>
        internal T Call<T>(Func<DownloadPlugin_SmartHiL, T> call)
        {
            lock (this.Lock)
            {
                return call(this.Plugin);
            }
        }

        /// <summary>
        /// Starts a download session behind the licence check, which the licence stand-in always refuses:
        /// the session is created for the plug-in's own device and handed to the plug-in.
        /// </summary>
        internal void BeginSession(string buildResultPath)
        {
            lock (this.Lock)
            {
                // Sets the plug-in's private session field directly, for the device the plug-in
                // itself targets.
                Field("session").SetValue(this.Plugin, new DownloadSession(this.TargetDevice, buildResultPath));
            }
        }

        /// <summary>Runs the host's sequence behind the licence check: session, compatibility check, download.</summary>
        internal PluginActionResult Download(string buildResultPath, bool autoStart, out IApplication application,
            DownloadProceeding proceeding = DownloadProceeding.Download)
        {
            this.BeginSession(buildResultPath);
            lock (this.Lock)
            {
                HardwareCompatibilityStates? states;
                // A compatibility result other than Succeeded fails the test here, before any
                // download; the returned states are ignored.
                Assert.Equal(PluginActionResult.Succeeded, this.Plugin.CheckHardwareCompatibility(new TopologyComparer(), out states));
                return this.Plugin.Download(DownloadTarget.Target, autoStart, proceeding, out application);
            }
        }

        /// <summary>Loads an application of several parts through another host's handle.</summary>
        internal uint[] LoadByOtherHost(IHimDeviceHandle other, string name, int parts, bool start = false)
        {
            // Registers one application per part, keyed by part number 1 to parts; with name "X"
            // and two parts the IDs and images become X1 and X2.
            var ids = other.ApplicationControl.RegisterNew(Enumerable.Range(1, parts).Select(i => (uint)i));
            using (var restriction = other.CreateAccessRestrictionHandle())
            {
                foreach (var kvp in ids)
                {
                    // Each part is raised to download level on the same restriction handle, which
                    // is disposed once all parts are loaded.
                    Assert.True(restriction.SetLevel(HimAccessRestrictionLevelAp.Download, kvp.Value));
                    var info = new ApplicationInfo { Id = name + kvp.Key, BuildDate = BuildDate.UtcDateTime, LoadDate = LoadDate, GroupName = name, Path = "/builds/" + name + ".rta" };
                    other.ApplicationControl.SetInformation(kvp.Value, info, restriction);
                    // Assigns the first core the device reports free at that moment.
                    other.ApplicationControl.AssignCoreIDs(kvp.Value, other.ApplicationControl.GetSystemCoreIDs(CoreSelection.Free).Take(1), restriction);
                    other.ApplicationControl.Load(kvp.Value, ApplicationTarget.Target, this.WriteFile(name + kvp.Key + ".rtap", "image"), restriction);
                    if (start)
                    {
                        // With start set, each part is started right after it is loaded.
                        other.ApplicationControl.Start1(kvp.Value, restriction);
                    }
                }
            }

            // Returns the device IDs in the dictionary's enumeration order.
            return ids.Values.ToArray();
        }

        /// <summary>
        /// Builds an .rta archive. Image i is pc10i\Appi.rtap (ID Ai in version 3) with one requirement Sigi on the
        /// i-th required resource and, in versions 2 and 3, the file calib.dsb beside image 1.
        /// </summary>
        internal string Rta(string name, string[] resources, int version = 3, string topology = Topology,
            string fiuConfig = null, DateTimeOffset? buildDate = null)
        {
            // Version 1 has no Version section and no Application headers, only image lines.
            var info = new StringBuilder(version == 1 ? string.Empty : "[Version]\nVersion=" + version + "\n");
            // calib.dsb is always in the archive, even in version 1, where the info file does not
            // list it.
            var entries = new Dictionary<string, string> { { "files/calib.dsb", "calibration" } };
            for (int i = 1; i <= resources.Length; i++)
            {
                info.Append(version == 1 ? string.Empty : "[Application]\n");
                info.Append(version == 3 ? "ApplicationNumber=" + i + "\nName=App" + i + "\nID=A" + i + "\n" : string.Empty);
                // The info file names images with a backslash while the archive entries use
                // forward slashes.
                info.Append("ApplicationImageFile=pc10" + i + "\\App" + i + ".rtap\n");
                entries.Add("pc10" + i + "/App" + i + ".rtap", "image " + i);
                // The resources array sets the image count; an empty array gives an archive with
                // no images.
                entries.Add("pc10" + i + "/ResourceTable.map", "# Sig" + i + "\nDS_IO_CH(" + resources[i - 1] + ")\n");
            }

            if (version > 1)
            {
                // Only version 3 ties the calibration file to application 1.
                info.Append("[File]\nName=calib.dsb\nPath=files\nType=cal\nDescription=calibration\n" + (version == 3 ? "ApplicationNumber=1\n" : string.Empty));
            }

            if (fiuConfig != null)
            {
                info.Append("[File]\nName=fiuconfig.csv\nPath=\nType=fiu\nDescription=FIU configuration\n");
                entries.Add("fiuconfig.csv", fiuConfig);
            }

            // A null topology leaves HardwareTopology.htf out of the archive.
            if (topology != null)
            {
                entries.Add("HardwareTopology.htf", topology);
            }

            entries.Add("info.application", info.ToString());
            // The info file is added last, after every section has been appended.
            return this.Zip(name + ".rta", entries, buildDate ?? BuildDate);
        }

        internal string Zip(string fileName, IDictionary<string, string> entries, DateTimeOffset date)
        {
            string path = Path.Combine(this.Dir, fileName);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    var zipEntry = zip.CreateEntry(entry.Key);
                    // Every entry gets the same timestamp, so archive contents carry a controlled
                    // build time.
                    zipEntry.LastWriteTime = date;
                    using (var writer = new StreamWriter(zipEntry.Open()))
                    {
                        writer.Write(entry.Value);
                    }
                }
            }

            return path;
        }

        internal string WriteFile(string fileName, string content)
        {
            string path = Path.Combine(this.Dir, fileName);
            // Overwrites any earlier file of the same name in this host's directory.
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            // Plugin is null when Connect was never called; it is disposed before the console is
            // restored so its output still goes to messages.
            this.Plugin?.Dispose();
            Console.SetOut(this.console);
            // Recursive delete removes every archive and file the host wrote.
            Directory.Delete(this.Dir, true);
        }

        private static FieldInfo Field(string name)
        {
            // Looks up private instance fields of the plug-in, used to read targetDevice and to
            // set session.
            return typeof(DownloadPlugin_SmartHiL).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }
}
