/*
 * Builds an error message with code 35 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Setting STOP mode failed.
    /// </summary>
    public class SetInitialStopModeFailedMsg : BaseMessage
    {
        public SetInitialStopModeFailedMsg()
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 35;
            // Its run-mode counterpart uses code 34, and neither one adds parameters.
            DialogFormat = DialogFormat.OkImportant;
        }
    }
}
