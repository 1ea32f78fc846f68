/*
 * Builds an info-severity message with code 33 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and a dialog format that combines the Yes and No flags.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Connection was successfully established. 
    /// </summary>
    public class ConnectioEstablishedMsg : BaseMessage
    {
        public ConnectioEstablishedMsg(string systemName, string ipAddress)
            : base(Severity.Info)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 33;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            // The system name is added first and the IP address second, the same order in which
            // the constructor takes them.
            AddParameter(systemName);
            AddParameter(ipAddress);
        }
    }
}
