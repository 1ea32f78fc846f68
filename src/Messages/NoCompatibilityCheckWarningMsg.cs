using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class NoCompatibilityCheckWarningMsg : BaseMessage
    {
        public NoCompatibilityCheckWarningMsg()
            : base(Severity.Warning)
        {
            this.ModuleName = "DownloadPlugin_TypeA";
            this.MainModuleNumber = 211;
            this.SubModuleNumber = 49;
            this.MessageCode = 15;
            this.DialogFormat = DialogFormat.OkImportant;
        }
    }
}
