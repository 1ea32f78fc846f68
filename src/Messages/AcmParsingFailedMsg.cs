/*
 * Builds an error message for the SmartHiL download plugin. The constructor stamps it with the
 * plugin's module name and numbers, code 46 and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// RTA file contains no ACM section.
    /// </summary>
    public class AcmParsingFailedMsg : BaseMessage
    {
        public AcmParsingFailedMsg(string acmFile)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 46;
            DialogFormat = DialogFormat.OkImportant;
            // The ACM file name is the message's only parameter.
            AddParameter(acmFile);
        }
    }
}
