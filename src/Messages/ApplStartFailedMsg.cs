using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. An error occured while starting application.
    /// </summary>
    public class ApplStartFailedMsg : BaseMessage
    {
        public ApplStartFailedMsg(string applicationName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 5;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
