using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. An error occured while unloading application.
    /// </summary>
    public class ApplUnloadFailedMsg : BaseMessage
    {
        public ApplUnloadFailedMsg(string applicationName, string systemName)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 6;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(applicationName);
            AddParameter(systemName);
        }
    }
}
