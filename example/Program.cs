// The example host: does the download manager's part and no more. It sets up a simulated SmartHiL on this
// machine, creates the plug-in for it, prints its events and, given a build result path, runs a download.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using torneTec.HostCoreServer.DeviceListProvider;
using torneTec.HostCoreServer.DownloadManagement;
using torneTec.HostCoreServer.DownloadManagement.Plugins;
using torneTec.HostCoreServer.HardwareDeviceAccess;

// Registers a simulated device at the loopback address and builds one plug-in for a link to that
// address, then uses that single object through both its download and its application-handling
// interfaces. The device queries and any download run inside a lock on the same object that is
// handed to the plug-in. With a path argument, the download follows a fixed order: start the
// session, check hardware compatibility, check application conflicts, download, then end the
// session.
const string DeviceAddress = "127.0.0.1";
var device = SimulatedSmartHiL.Register(DeviceAddress, "SmartHiL-Example", 4,
    Path.Combine(AppContext.BaseDirectory, "SmartHiL.htf"));
// These bytes spell the same loopback address as DeviceAddress.
var link = new Ipv4Info(new byte[] { 127, 0, 0, 1 }, "00:16:3E:00:00:01");
var dlMgrLock = new object();

using (var plugin = new DownloadPlugin_SmartHiL(link, dlMgrLock))
{
    // Both variables refer to the one plug-in object; each interface only selects which members
    // can be called.
    IDownloadPlugin downloader = plugin;
    IApplicationHandlingPlugin handler = plugin;
    downloader.DownloadProgressed += (s, e) =>
        Console.WriteLine("Progress: {0} {1} {2}% {3}", e.ApplicationName, e.Status, e.Progress, e.Message);
    handler.ApplicationStateChanged += (s, e) =>
        Console.WriteLine("Application {0}: {1} ({2})", e.Action, e.Application.Name, e.Application.State);

    lock (dlMgrLock)
    {
        Console.WriteLine("Device: " + handler.GetDeviceName());
        ICollection<IApplication> loaded = handler.GetLoadedApplications();
        Console.WriteLine("Loaded applications: " + loaded.Count);
        foreach (IApplication app in loaded)
        {
            Console.WriteLine("  {0} ({1})", app.Name, app.State);
        }

        if (args.Length > 0)
        {
            // args[0] is the build result path; any result other than Succeeded skips the checks,
            // the download and EndDownloadSession.
            PluginActionResult result = downloader.StartDownloadSession(args[0]);
            Console.WriteLine("StartDownloadSession = " + result);
            if (result == PluginActionResult.Succeeded)
            {
                var comparer = new TopologyComparer();
                HardwareCompatibilityStates? states;
                // The comparer's Differences are listed afterwards whatever result this call
                // returns.
                Console.WriteLine("CheckHardwareCompatibility = {0}: {1}",
                    downloader.CheckHardwareCompatibility(comparer, out states), states);
                foreach (var difference in comparer.Differences)
                {
                    Console.WriteLine("  {0}: {1}", difference.Category, difference.Message);
                }

                IEnumerable<IApplication> conflicts;
                Console.WriteLine("CheckApplicationConflicts = " + downloader.CheckApplicationConflicts(out conflicts));
                foreach (IApplication app in conflicts)
                {
                    Console.WriteLine("  conflicts with " + app.Name);
                }

                IApplication downloaded;
                // The downloaded application is received but not used.
                Console.WriteLine("Download = " + downloader.Download(DownloadTarget.Target, true,
                    DownloadProceeding.Download, out downloaded));
                downloader.EndDownloadSession();
            }
        }
    }

    // Application events arrive asynchronously: let them come before the host ends.
    device.WaitForEvents();
    // A further 200 ms pause follows WaitForEvents before the plug-in is disposed at the end of
    // the using block.
    Thread.Sleep(200);
}
