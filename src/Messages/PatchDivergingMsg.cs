using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// This warning signals that a version of a function that has been implemented with a patch  
    /// has been deployed with an unexpected signature. Therefore the chance that the expected  
    /// functionality is not provided is very high.  
    /// </summary>
    public class PatchDivergingMsg : BaseMessage
    {
        public PatchDivergingMsg(string functionName)
            : base(Severity.Warning)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 39 follows 38, the missing-patch warning; both take only the function name as a
            // parameter.
            MessageCode = 39;
            DialogFormat = DialogFormat.OkImportant;
            // This is the name of the deployed function whose signature differs.
            AddParameter(functionName);
        }
    }
}
