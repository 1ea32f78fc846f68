/*
 * Builds an error message with code 10 for the SmartHiL download plugin, using that plugin's
 * module constants, an OkImportant dialog format and the system name as its one parameter.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class ApplQueryFailedMsg : BaseMessage
    {
        public ApplQueryFailedMsg(string systemName)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 10;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(systemName);
        }
    }
}
