/*
 * Builds an error message with code 6 for the SmartHiL download plugin, stamped with that plugin's
 * module constants and carrying the application and system names as parameters.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. An error occured while unloading application.
    /// </summary>
    public class ApplUnloadFailedMsg : BaseMessage
    {
        public ApplUnloadFailedMsg(string applicationName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 6;
            // Unlike the OkImportant messages, the dialog format combines the Yes and No flags
            // with a bitwise OR.
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
