using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// The selected number of cores is not supported, either not enough or more than the system has.
    /// </summary>
    public class NotEnoughCoresMsg : BaseMessage
    {
        public NotEnoughCoresMsg(int numberOfCores)
            : base(Severity.Error)
        {
            ModuleName = "DownloadPlugin_TypeA";
            MainModuleNumber = 211;
            SubModuleNumber = 49;
            MessageCode = 45;
            DialogFormat = DialogFormat.OkImportant;
            AddParameter(numberOfCores);
        }
    }
}
