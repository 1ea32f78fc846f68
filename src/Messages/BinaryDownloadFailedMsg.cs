/*
 * Builds an error message with code 11 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class BinaryDownloadFailedMsg : BaseMessage
    {
        public BinaryDownloadFailedMsg(string applicationName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 11;
            DialogFormat = DialogFormat.OkImportant;
            // Parameter order is application name, then system name, as the constructor takes
            // them.
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
