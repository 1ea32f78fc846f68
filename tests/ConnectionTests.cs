/*
 * Covers connecting the plugin to a device: the name it reports, the licence warning on connect,
 * and how applications already on the device reach subscribers. It also covers changes made by
 * another host, losing and regaining the connection, and what Dispose releases. Each test builds a
 * TestHost, connects through it, and checks plugin results, recorded events and message keys in
 * host.Messages.
 */
using System.Linq;
using torneTec.HostCoreServer.HardwareDeviceAccess;
using Xunit;

namespace torneTec.HostCoreServer.DownloadManagement.Plugins.Tests
{
    /// <summary>Connect, application state events, names and disposal.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void PluginReportsTheDeviceName()
        {
            using (var host = new TestHost())
            {
                host.Connect();

                Assert.Equal(host.Device.Name, host.Call(p => p.GetDeviceName()));
            }
        }

        /// <summary>
        /// Private and shared connections both report the device name and log NoRTLibLicenseWarning
        /// with that name, so the warning does not depend on the mode.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConnectingReadsTheDeviceAndWarnsOfTheMissingFirmwareLicence(bool privateDevice)
        {
            using (var host = new TestHost())
            {
                host.Connect(privateDevice);

                Assert.Equal(host.Device.Name, host.Call(p => p.GetDeviceName()));
                Assert.Contains("NoRTLibLicenseWarning: " + host.Device.Name, host.Messages);
            }
        }

        /// <summary>
        /// Alpha (two parts) and Beta (one part, started) are loaded before connecting. A
        /// subscriber joining after Connect gets one Loaded event per application, not per part,
        /// giving 2.
        /// </summary>
        [Fact]
        public void ApplicationsOnTheDeviceAreSyncedAndAnnouncedToNewSubscribers()
        {
            using (var host = new TestHost())
            {
                var other = host.Device.OpenHandle();
                host.LoadByOtherHost(other, "Alpha", 2);
                host.LoadByOtherHost(other, "Beta", 1, start: true);

                host.Connect();
                host.Subscribe();

                var names = host.Call(p => p.GetLoadedApplications()).Select(a => a.Name).OrderBy(n => n);
                Assert.Equal(new[] { "Alpha", "Beta" }, names);
                Assert.Equal(2, host.Count(ApplicationAction.Loaded));
            }
        }

        /// <summary>
        /// The other host sets the Control level on each of Alpha's parts and starts them with the
        /// same restriction. The plugin must then show Running and raise Updated. Unloading both
        /// parts afterwards must remove Alpha and leave the list empty.
        /// </summary>
        [Fact]
        public void ChangesByAnotherHostReachTheSubscribers()
        {
            using (var host = new TestHost())
            {
                var other = host.Device.OpenHandle();
                uint[] parts = host.LoadByOtherHost(other, "Alpha", 2);
                host.Connect();
                host.Subscribe();
                var app = host.Call(p => p.GetLoadedApplications()).Single();

                using (var restriction = other.CreateAccessRestrictionHandle())
                {
                    foreach (uint part in parts)
                    {
                        restriction.SetLevel(HimAccessRestrictionLevelAp.Control, part);
                        other.ApplicationControl.Start1(part, restriction);
                    }

                    host.WaitFor(events => app.State == SimulationState.Running && events.Any(e => e.Action == ApplicationAction.Updated));

                    other.ApplicationControl.Unload(parts[0], restriction);
                    other.ApplicationControl.Unload(parts[1], restriction);
                }

                host.WaitFor(events => events.Any(e => e.Action == ApplicationAction.Removed && e.Application.Name == "Alpha"));
                Assert.Empty(host.Call(p => p.GetLoadedApplications()));
            }
        }

        /// <summary>
        /// Losing the connection logs ConnectionLostMsg, makes the TargetDevice handle throw, and
        /// raises Removed for both applications. After reconnecting, a private device syncs again
        /// and Added is awaited at least twice. For a shared device the list is checked right away
        /// without waiting, so it only shows that nothing has come back by then.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConnectionLostUnpublishesTheApplicationsAndAPrivateDeviceSyncsAgain(bool privateDevice)
        {
            using (var host = new TestHost())
            {
                var other = host.Device.OpenHandle();
                host.LoadByOtherHost(other, "Alpha", 2);
                host.LoadByOtherHost(other, "Beta", 1);
                host.Connect(privateDevice);
                host.Subscribe();

                host.Device.Disconnect();

                Assert.Contains("ConnectionLostMsg", host.Messages);
                Assert.Throws<DeviceAccessException>(() => host.TargetDevice.Handle);
                host.WaitFor(events => events.Count(e => e.Action == ApplicationAction.Removed) == 2);
                Assert.Empty(host.Call(p => p.GetLoadedApplications()));

                host.Device.Connect();

                if (privateDevice)
                {
                    host.WaitFor(events => events.Count(e => e.Action == ApplicationAction.Added) >= 2);
                    Assert.Equal(2, host.Call(p => p.GetLoadedApplications()).Count);
                }
                else
                {
                    Assert.Empty(host.Call(p => p.GetLoadedApplications()));
                }
            }
        }

        /// <summary>
        /// With register set to false, Connect logs ConnectionNotEstablishedMsg and GetDeviceName
        /// falls back to the link's MAC address.
        /// </summary>
        [Fact]
        public void WithoutADeviceTheConnectionFailsAndTheNameIsTheDeviceId()
        {
            using (var host = new TestHost(register: false))
            {
                host.Connect();

                Assert.Contains("ConnectionNotEstablishedMsg", host.Messages);
                Assert.Equal(host.Link.MacAddress, host.Call(p => p.GetDeviceName()));
            }
        }

        /// <summary>
        /// While a session is open another handle cannot take the Control level on the connection;
        /// after Dispose it can. GetApplicationName still answers on the disposed plugin, giving
        /// the file name without its extension.
        /// </summary>
        [Fact]
        public void ApplicationNameIsTheFileNameAndDisposeReleasesTheDevice()
        {
            using (var host = new TestHost())
            {
                var plugin = host.Connect();
                string rta = host.Rta("Demo", new[] { "1,{1},1" });
                host.BeginSession(rta);
                var other = host.Device.OpenHandle();
                Assert.False(other.CreateAccessRestrictionHandle().SetLevel(HimAccessRestrictionLevelCn.Control));

                plugin.Dispose();

                Assert.Equal("Demo", plugin.GetApplicationName(rta));
                Assert.True(other.CreateAccessRestrictionHandle().SetLevel(HimAccessRestrictionLevelCn.Control));
            }
        }
    }
}
