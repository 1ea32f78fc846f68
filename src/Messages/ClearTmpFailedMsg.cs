using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Warning. Couldn't clear all files in temp.
    /// </summary>
    public class ClearTmpFailedMsg : BaseMessage
    {
        public ClearTmpFailedMsg()
            : base(Severity.Warning)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 13;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
        }
    }
}
