/*
 * Builds a warning message with code 15 for the SmartHiL download plugin. It is stamped with that
 * plugin's module constants and an OkImportant dialog format, and it carries no parameters.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class NoCompatibilityCheckWarningMsg : BaseMessage
    {
        public NoCompatibilityCheckWarningMsg()
            : base(Severity.Warning)
        {
            this.ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            this.MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            this.SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            this.MessageCode = 15;
            this.DialogFormat = DialogFormat.OkImportant;
        }
    }
}
