/*
 * Builds an error message with code 30 for the SmartHiL download plugin, using that plugin's
 * module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. Update info of downloaded application failed.
    /// </summary>
    public class ApplInfoSetFailedMsg : BaseMessage
    {
        public ApplInfoSetFailedMsg(string systemName)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 30;
            DialogFormat = DialogFormat.OkImportant;
            // Only the system name is attached, not an application name.
            AddParameter(systemName);
        }
    }
}
