using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// This text is used to signal that a hosted function has been mocked up. As this is only for demonstration purposes  
    /// this errors will neither be presented on a console nor a dialog.  
    /// </summary>
    public class SimulationMsg : BaseMessage
    {
        public SimulationMsg(string functionName)
            : base(Severity.Info)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 43 must stay unique. Info severity, since the message records a mocked function
            // rather than a failure.
            MessageCode = 43;
            DialogFormat = DialogFormat.OkImportant;
            // The mocked function's name is the only parameter.
            AddParameter(functionName);
        }
    }
}
