using torneTec.Common.MessageHandler;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Error. Failed to access the feature info section of a given RTA file.
    /// </summary>
    public class RtaFiuAccessError : BaseMessage
    {
        public RtaFiuAccessError(string rtaFile)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 40;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(rtaFile);
        }
    }
}
