using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// RTA file contains no ACM section.
    /// </summary>
    public class AcmParsingFailedMsg : BaseMessage
    {
        public AcmParsingFailedMsg(string acmFile)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 46;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(acmFile);
        }
    }
}
