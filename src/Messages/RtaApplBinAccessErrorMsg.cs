/*
 * Builds an error message with code 9 for the SmartHiL download plugin. It is stamped with that
 * plugin's module constants and a dialog format that combines the Yes and No flags, and the RTA
 * file is its one parameter.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class RtaApplBinAccessErrorMsg : BaseMessage
    {
        public RtaApplBinAccessErrorMsg(string rtaFile)
            : base(Severity.Error)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 9;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(rtaFile);
        }
    }
}
