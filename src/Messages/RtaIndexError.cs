using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// XML decode aborted at wrong index. This is an unexpected discrepancy of the index file with its RtApp file.
    /// </summary>
    public class RtaIndexError :BaseMessage
    {
        public RtaIndexError(string rtaFile)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 42;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(rtaFile);
        }
    }
}
