/*
 * Builds a warning message with code 31 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and a dialog format that combines the Yes and No flags.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// The connection to a target system was lost. 
    /// </summary>
    public class ConnectionLostMsg : BaseMessage
    {
        public ConnectionLostMsg(string systemName, string ipAddress)
            : base(Severity.Warning)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 31;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            // The system name goes first, then the IP address.
            AddParameter(systemName);
            AddParameter(ipAddress);
        }
    }
}
