/*
 * Builds an error message with code 5 for the SmartHiL download plugin, stamped with that plugin's
 * module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. An error occured while starting application.
    /// </summary>
    public class ApplStartFailedMsg : BaseMessage
    {
        public ApplStartFailedMsg(string applicationName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 5;
            DialogFormat = DialogFormat.OkImportant;
            // The application name is added before the system name, the same order in which the
            // constructor takes them.
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
