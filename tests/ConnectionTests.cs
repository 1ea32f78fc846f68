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
    }
}
