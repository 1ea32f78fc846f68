using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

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
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 42 must stay unique among this plugin's codes.
            MessageCode = 42;
            DialogFormat = DialogFormat.Yes | DialogFormat.No;
            // Only the RTA file is named, not the index file the summary also mentions.
            AddParameter(rtaFile);
        }
    }
}
