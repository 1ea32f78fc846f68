/*
 * Builds an info-severity message with code 21 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Info. Application successfully stopped.     
    /// </summary>
    public class ApplStoppedMsg : BaseMessage
    {
        public ApplStoppedMsg(string applName, string systemName)
            : base(Severity.Info)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 21;
            DialogFormat = DialogFormat.OkImportant;
            // The application name is added before the system name, matching the constructor's
            // argument order.
            AddParameter(applName);
            AddParameter(systemName);
        }
    }
}
