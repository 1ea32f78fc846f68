/*
 * Builds a warning message with code 38 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Warning that a patch is missing.
    /// </summary>
    public class PatchMissingMsg : BaseMessage
    {
        public PatchMissingMsg(string functionName)
            : base(Severity.Warning)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 38;
            DialogFormat = DialogFormat.OkImportant;
            // The function name is the single parameter.
            AddParameter(functionName);
        }
    }
}
