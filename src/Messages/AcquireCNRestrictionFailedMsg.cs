using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Warning. Acquiring control node restriction failed.
    /// </summary>
    public class AcquireCNRestrictionFailedMsg : BaseMessage
    {
        public AcquireCNRestrictionFailedMsg(string systemName)
            : base(Severity.Warning)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 16;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(systemName);
        }
    }
}
