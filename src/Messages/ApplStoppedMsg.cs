using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Info. Application successfully stopped.     
    /// </summary>
    public class ApplStoppedMsg : BaseMessage
    {
        public ApplStoppedMsg(string applName, string systemName)
            : base(Severity.Info)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 21;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(applName);
            AddParameter(systemName);
        }
    }
}
