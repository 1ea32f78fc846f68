using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// RTA file need newer TargetProvider.
    /// </summary>
    public class RtaFileTooNew : BaseMessage
    {
        public RtaFileTooNew(string rtaFile)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 41;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(rtaFile);
        }
    }
}
