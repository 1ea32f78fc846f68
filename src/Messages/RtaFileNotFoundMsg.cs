/*
 * Builds an error message with code 8 for the SmartHiL download plugin, stamped with that plugin's
 * module constants and an OkImportant dialog format.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. The RTA file was not found.
    /// </summary>
    public class RtaFileNotFoundMsg : BaseMessage
    {
        public RtaFileNotFoundMsg(string applicationPath)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 8;
            DialogFormat = DialogFormat.OkImportant;
            // The application path passed in is the only parameter.
            AddParameter(applicationPath);
        }
    }
}
