using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class ApplQueryFailedMsg : BaseMessage
    {
        public ApplQueryFailedMsg(string systemName)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 10;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(systemName);
        }
    }
}
