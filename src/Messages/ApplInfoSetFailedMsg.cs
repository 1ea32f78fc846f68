using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. Update info of downloaded application failed.
    /// </summary>
    public class ApplInfoSetFailedMsg : BaseMessage
    {
        public ApplInfoSetFailedMsg(string systemName)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 30;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(systemName);
        }
    }
}
