using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Setting STOP mode failed.
    /// </summary>
    public class SetInitialStopModeFailedMsg : BaseMessage
    {
        public SetInitialStopModeFailedMsg()
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 35;
            DialogFormat = DialogFormat.OkImportant;
        }
    }
}
