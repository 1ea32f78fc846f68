using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. The RTA file was not found.
    /// </summary>
    public class RtaFileNotFoundMsg : BaseMessage
    {
        public RtaFileNotFoundMsg(string applicationPath)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 8;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(applicationPath);
        }
    }
}
