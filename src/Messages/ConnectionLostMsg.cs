using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// The connection to a target system was lost. 
    /// </summary>
    public class ConnectionLostMsg : BaseMessage
    {
        public ConnectionLostMsg(string systemName, string ipAddress)
            : base(Severity.Warning)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 31;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(systemName);
            AddParameter(ipAddress);
        }
    }
}
