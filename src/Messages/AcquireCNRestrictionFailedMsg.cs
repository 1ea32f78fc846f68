/*
 * Builds a warning message with code 16 for the SmartHiL download plugin. It takes the module name
 * and the main and sub module numbers from that plugin's constants and uses an OkImportant dialog
 * format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Warning. Acquiring control node restriction failed.
    /// </summary>
    public class AcquireCNRestrictionFailedMsg : BaseMessage
    {
        public AcquireCNRestrictionFailedMsg(string systemName)
            : base(Severity.Warning)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 16;
            DialogFormat = DialogFormat.OkImportant;
            // The system name is the single parameter.
            AddParameter(systemName);
        }
    }
}
