using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Warning. Acquiring application restrictions failed.
    /// </summary>
    public class AcquireApplRestrictionFailedMsg : BaseMessage
    {
        public AcquireApplRestrictionFailedMsg(string applName, string systemName)
            : base(Severity.Warning)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 19;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(applName);
            AddParameter(systemName);
        }
    }
}
