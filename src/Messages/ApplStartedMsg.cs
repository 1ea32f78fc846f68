using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Info. Application is already running.
    /// </summary>
    public class ApplStartedMsg : BaseMessage
    {
        public ApplStartedMsg(string applicationName, string systemName)
            : base(Severity.Info)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 17;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
