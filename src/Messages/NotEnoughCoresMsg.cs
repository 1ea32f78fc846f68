using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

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
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 45 must stay unique among this plugin's codes.
            MessageCode = 45;
            DialogFormat = DialogFormat.OkImportant;
            // The core count is attached as an int, the only non-string parameter among these
            // messages.
            AddParameter(numberOfCores);
        }
    }
}
