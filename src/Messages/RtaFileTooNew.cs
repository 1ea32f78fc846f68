/*
 * Builds an error message with code 41 for the SmartHiL download plugin, stamped with that
 * plugin's module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// RTA file need newer TargetProvider.
    /// </summary>
    public class RtaFileTooNew : BaseMessage
    {
        public RtaFileTooNew(string rtaFile)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 41;
            DialogFormat = DialogFormat.OkImportant;
            // The RTA file name is the only parameter.
            AddParameter(rtaFile);
        }
    }
}
