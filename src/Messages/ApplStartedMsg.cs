/*
 * Builds an info-severity message with code 17 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Info. Application is already running.
    /// </summary>
    public class ApplStartedMsg : BaseMessage
    {
        public ApplStartedMsg(string applicationName, string systemName)
            : base(Severity.Info)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 17;
            DialogFormat = DialogFormat.OkImportant;
            // Parameter order is application name, then system name, matching the constructor's
            // argument order.
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
