using torneTec.Common.MessageHandler;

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
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 38;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(functionName);
        }
    }
}
