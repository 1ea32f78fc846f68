using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. Stopping application failed;
    /// </summary>
    public class ApplStopFailedMsg : BaseMessage
    {
        public ApplStopFailedMsg(string applName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 20;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(applName);
            AddParameter(systemName);
        }
    }
}
