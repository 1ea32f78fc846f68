/*
 * Exercises how the download plugin lists, finds, starts, stops and unloads applications on a
 * device. Most tests first load applications as a second host through a handle from
 * host.Device.OpenHandle(), then Connect, and Subscribe where events matter, so that application
 * events are recorded and can be awaited with WaitFor. Plugin calls go through host.Call. A
 * refused operation is detected by a false or null result together with a message key in
 * host.Messages, not by an exception.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using Xunit;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins.Tests
{
    /// <summary>Loaded applications, start / stop / unload, application display.</summary>
    public class ApplicationHandlingTests
    {
        /// <summary>
        /// Gamma is loaded by the other host after the session has begun. The test waits until the
        /// plugin announces it as Added, so the following assertion shows that during a session
        /// GetLoadedApplications still returns only Alpha and Beta. Once the session ends, all
        /// three are returned.
        /// </summary>
        [Fact]
        public void LoadedApplicationsAreTheDevicesOrDuringASessionTheSessions()
        {
            using (var host = new TestHost())
            {
                var other = host.Device.OpenHandle();
                host.LoadByOtherHost(other, "Alpha", 2);
                host.LoadByOtherHost(other, "Beta", 1);
                host.Connect();
                host.Subscribe();
                host.BeginSession(host.Rta("Demo", new[] { "1,{1},1" }));

                host.LoadByOtherHost(other, "Gamma", 1);
                host.WaitFor(events => events.Any(e => e.Action == ApplicationAction.Added && e.Application.Name == "Gamma"));

                Assert.Equal(new[] { "Alpha", "Beta" }, host.Call(p => p.GetLoadedApplications()).Select(a => a.Name).OrderBy(n => n));
                // EndDownloadSession returns nothing, so it is wrapped in a lambda that returns 0
                // to pass through host.Call.
                host.Call(p => { p.EndDownloadSession(); return 0; });
                Assert.Equal(3, host.Call(p => p.GetLoadedApplications()).Count);
            }
        }

        /// <summary>
        /// The downloaded archive is always found again by its own path and yields the very same
        /// instance. A rebuild in another folder, with a build date one day later, is taken for the
        /// loaded application only with version 3. With versions 1 and 2 it gives null.
        /// </summary>
        [Theory]
        [InlineData(1, false)]
        [InlineData(2, false)]
        [InlineData(3, true)]
        public void LoadedApplicationIsFoundByIdsOrByNameAndBuildDate(int version, bool rebuildMatches)
        {
            using (var host = new TestHost())
            {
                host.Connect();
                string rta = host.Rta("Demo", new[] { "1,{1},1" }, version);
                IApplication app;
                Assert.Equal(PluginActionResult.Succeeded, host.Download(rta, false, out app));
                // Rta is given a name relative to the rebuilt folder, so that folder is created
                // under host.Dir first.
                Directory.CreateDirectory(Path.Combine(host.Dir, "rebuilt"));
                string rebuilt = host.Rta(Path.Combine("rebuilt", "Demo"), new[] { "1,{1},1" }, version, buildDate: TestHost.BuildDate.AddDays(1));

                Assert.Same(app, host.Call(p => p.GetLoadedApplication(rta)));
                Assert.Equal(rebuildMatches, host.Call(p => p.GetLoadedApplication(rebuilt)) != null);
            }
        }

        /// <summary>
        /// Alpha is loaded and could be matched. Even so, a path that does not exist and a file
        /// that is not a zip archive both give null rather than an exception.
        /// </summary>
        [Fact]
        public void MissingOrMalformedBuildResultsMatchNothing()
        {
            using (var host = new TestHost())
            {
                host.LoadByOtherHost(host.Device.OpenHandle(), "Alpha", 1);
                host.Connect();

                Assert.Null(host.Call(p => p.GetLoadedApplication(Path.Combine(host.Dir, "Gone.rta"))));
                Assert.Null(host.Call(p => p.GetLoadedApplication(host.WriteFile("Broken.rta", "not a zip"))));
            }
        }

        /// <summary>
        /// Alpha has two parts. Starting and stopping act on the application, so every part's state
        /// on the device follows it. Device.WaitForEvents runs before app.State is read, because
        /// the test expects the new state only once the device's events have been handled.
        /// Unloading raises Removed for this same instance, leaves only Beta, and removes each part
        /// from the device, so GetPart returns null.
        /// </summary>
        [Fact]
        public void ApplicationsAreStartedStoppedAndUnloaded()
        {
            using (var host = new TestHost())
            {
                var other = host.Device.OpenHandle();
                uint[] parts = host.LoadByOtherHost(other, "Alpha", 2);
                host.LoadByOtherHost(other, "Beta", 1);
                host.Connect();
                host.Subscribe();
                var app = host.Call(p => p.GetLoadedApplications()).Single(a => a.Name == "Alpha");

                Assert.True(host.Call(p => p.StartApplication(app)));
                host.Device.WaitForEvents();
                Assert.Equal(SimulationState.Running, app.State);
                Assert.All(parts, part => Assert.Equal(ApplicationState.Running, host.Device.GetPart(part).Info.State));
                host.WaitFor(events => events.Any(e => e.Action == ApplicationAction.Updated));

                Assert.True(host.Call(p => p.StopApplication(app)));
                host.Device.WaitForEvents();
                Assert.Equal(SimulationState.Stopped, app.State);

                Assert.True(host.Call(p => p.UnloadApplication(app)));
                host.WaitFor(events => events.Any(e => e.Action == ApplicationAction.Removed && e.Application == app));
                Assert.Equal(new[] { "Beta" }, host.Call(p => p.GetLoadedApplications()).Select(a => a.Name));
                Assert.All(parts, part => Assert.Null(host.Device.GetPart(part)));
            }
        }

        /// <summary>
        /// The first case is an application listed by a second host's plugin, so it belongs to
        /// another device. The second is a ForeignApplication the plugin never created. Start, stop
        /// and unload must all return false for these rather than throw.
        /// </summary>
        [Fact]
        public void ApplicationsOfOtherDevicesOrKindsAreRefused()
        {
            using (var host = new TestHost())
            using (var second = new TestHost())
            {
                second.LoadByOtherHost(second.Device.OpenHandle(), "Alpha", 1);
                second.Connect();
                host.Connect();
                var foreign = second.Call(p => p.GetLoadedApplications()).Single();

                Assert.False(host.Call(p => p.StartApplication(foreign)));
                Assert.False(host.Call(p => p.StopApplication(new ForeignApplication())));
                Assert.False(host.Call(p => p.UnloadApplication(new ForeignApplication())));
            }
        }

        /// <summary>
        /// The other host takes the Control level on the first part only. That alone is enough for
        /// StartApplication to fail with AcquireApplRestrictionFailedMsg. The restriction ends when
        /// the using block disposes it.
        /// </summary>
        [Fact]
        public void ApplicationHeldByAnotherHostIsRefused()
        {
            using (var host = new TestHost())
            {
                var other = host.Device.OpenHandle();
                uint[] parts = host.LoadByOtherHost(other, "Alpha", 1);
                host.Connect();
                var app = host.Call(p => p.GetLoadedApplications()).Single();

                using (var restriction = other.CreateAccessRestrictionHandle())
                {
                    restriction.SetLevel(HimAccessRestrictionLevelAp.Control, parts[0]);

                    Assert.False(host.Call(p => p.StartApplication(app)));
                    Assert.Contains("AcquireApplRestrictionFailedMsg", host.Messages);
                }
            }
        }

        /// <summary>
        /// The device is disconnected after the application has been listed. Each operation then
        /// returns false and logs its own failure key.
        /// </summary>
        [Fact]
        public void OperationsOnAGoneDeviceFail()
        {
            using (var host = new TestHost())
            {
                host.LoadByOtherHost(host.Device.OpenHandle(), "Alpha", 1);
                host.Connect();
                var app = host.Call(p => p.GetLoadedApplications()).Single();
                host.Device.Disconnect();

                Assert.False(host.Call(p => p.StartApplication(app)));
                Assert.False(host.Call(p => p.StopApplication(app)));
                Assert.False(host.Call(p => p.UnloadApplication(app)));

                Assert.Contains("ApplStartFailedMsg", host.Messages);
                Assert.Contains("ApplStopFailedMsg", host.Messages);
                Assert.Contains("ApplUnloadFailedMsg", host.Messages);
            }
        }

        /// <summary>
        /// Name is the application name, while the display's ApplicationName is the image file of
        /// its first part, Alpha1.rtap. The build date is compared in UTC. The Application context
        /// shows dates formatted with the current culture, so the expected strings are formatted
        /// the same way.
        /// </summary>
        [Fact]
        public void ApplicationShowsWhatTheDeviceReports()
        {
            using (var host = new TestHost())
            {
                host.LoadByOtherHost(host.Device.OpenHandle(), "Alpha", 2);
                host.Connect();
                var app = host.Call(p => p.GetLoadedApplications()).Single();
                var display = (IAdapterPlugin)app;

                Assert.Equal("Alpha", app.Name);
                Assert.Equal(TestHost.BuildDate.UtcDateTime, app.BuildDate);
                Assert.Equal("/builds/Alpha.rta", app.PreDownloadFilePath);
                Assert.Equal(SimulationState.Loaded, app.State);
                var values = ((ConsistentNode)display.Contexts["Application"]).OfType<ReadOnlyValue>().ToDictionary(v => v.Name, v => v.Value);
                Assert.Equal("Alpha1.rtap", values["ApplicationName"]);
                Assert.Equal("/builds/Alpha.rta", values["ApplicationPath"]);
                Assert.Equal(TestHost.BuildDate.UtcDateTime.ToString(CultureInfo.CurrentCulture), values["BuildDate"]);
                Assert.Equal(TestHost.LoadDate.ToString(CultureInfo.CurrentCulture), values["LoadDate"]);
                Assert.Equal("Application.layout", display.Layouts.Single().LayoutFile);
            }
        }

        /// <summary>
        /// An IApplication implemented here rather than by the plugin. Its members return fixed
        /// values and it has no parts.
        /// </summary>
        private class ForeignApplication : IApplication
        {
            public string Name { get { return "Foreign"; } }
            public DateTime BuildDate { get { return DateTime.MinValue; } }
            public string PreDownloadFilePath { get { return string.Empty; } }
            public SimulationState State { get { return SimulationState.Unknown; } }
            public object LowLevelId { get { return 0; } }
            public IEnumerable ApplicationParts { get { return new object[0]; } }
        }
    }
}
