using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Setting RUN mode failed.
    /// </summary>
    public class SetInitialRunModeFailedMsg : BaseMessage
    {
        public SetInitialRunModeFailedMsg()
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 34;
            DialogFormat = DialogFormat.OkImportant;
        }
    }
}
