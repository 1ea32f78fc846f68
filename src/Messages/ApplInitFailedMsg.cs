using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. Initialization of application after download failed.;
    /// </summary>
    public class ApplInitFailedMsg : BaseMessage
    {
        public ApplInitFailedMsg()
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 44;
            DialogFormat = DialogFormat.OkImportant;
        }
    }
}
