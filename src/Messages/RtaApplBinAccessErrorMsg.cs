using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    public class RtaApplBinAccessErrorMsg : BaseMessage
    {
        public RtaApplBinAccessErrorMsg(string rtaFile)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 9;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(rtaFile);
        }
    }
}
