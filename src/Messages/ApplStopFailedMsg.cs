/*
 * Builds an error message with code 20 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. Stopping application failed;
    /// </summary>
    public class ApplStopFailedMsg : BaseMessage
    {
        public ApplStopFailedMsg(string applName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 20;
            DialogFormat = DialogFormat.OkImportant;
            // The application name goes first and the system name second, the same pair the info
            // message with code 21 carries.
            AddParameter(applName);
            AddParameter(systemName);
        }
    }
}
