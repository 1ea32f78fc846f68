using torneTec.Common.MessageHandler;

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
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 39;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(functionName);
        }
    }
}
