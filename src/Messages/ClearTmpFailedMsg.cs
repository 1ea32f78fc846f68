/*
 * Builds a warning message with code 13 for the SmartHiL download plugin, stamped with that
 * plugin's module constants.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Warning. Couldn't clear all files in temp.
    /// </summary>
    public class ClearTmpFailedMsg : BaseMessage
    {
        public ClearTmpFailedMsg()
            : base(Severity.Warning)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 13;
            // The dialog format combines the Yes and No flags, and no parameters are added.
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
        }
    }
}
