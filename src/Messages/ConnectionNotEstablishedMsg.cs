using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// The plugin was not able to establish a connection to a target system. Serial NO and the IPV4-Address are parameters.
    /// </summary>
    public class ConnectionNotEstablishedMsg : BaseMessage
    {
        /// <summary>
        /// The first parameter is a serial number rather than a system name, unlike the other
        /// connection messages.
        /// </summary>
        public ConnectionNotEstablishedMsg(string serialNumber, string ipAddress)
            : base(Severity.Warning)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 32 must stay unique among this plugin's codes.
            MessageCode = 32;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(serialNumber);
            AddParameter(ipAddress);
        }
    }
}
