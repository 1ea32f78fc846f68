using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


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
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 40; the topology and resource section errors use 36 and 37.
            MessageCode = 40;
            // Yes/No dialog, like the other RTA section access errors.
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            AddParameter(rtaFile);
        }
    }
}
