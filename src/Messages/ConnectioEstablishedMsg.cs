using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Connection was successfully established. 
    /// </summary>
    public class ConnectioEstablishedMsg : BaseMessage
    {
        public ConnectioEstablishedMsg(string systemName, string ipAddress)
            : base(Severity.Info)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 33;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(systemName);
            AddParameter(ipAddress);
        }
    }
}
