using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class BinaryDownloadFailedMsg : BaseMessage
    {
        public BinaryDownloadFailedMsg(string applicationName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 11;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
