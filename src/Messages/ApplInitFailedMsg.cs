/*
 * Builds an error message with code 44 for the SmartHiL download plugin, using that plugin's
 * module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. Initialization of application after download failed.;
    /// </summary>
    public class ApplInitFailedMsg : BaseMessage
    {
        public ApplInitFailedMsg()
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 44;
            // No parameters are added, so the message carries only its code and module identity.
            DialogFormat = DialogFormat.OkImportant;
        }
    }
}
