/*
 * Builds a warning message for the SmartHiL download plugin, stamped with the plugin's module
 * identity, code 19 and an OkImportant dialog format, and carrying two text parameters.
 */
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;


namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Warning. Acquiring application restrictions failed.
    /// </summary>
    public class AcquireApplRestrictionFailedMsg : BaseMessage
    {
        public AcquireApplRestrictionFailedMsg(string applName, string systemName)
            : base(Severity.Warning)
        {
            ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            MessageCode = 19;
            DialogFormat = DialogFormat.OkImportant;
            // Parameters are added in order: application name first, then system name.
            AddParameter(applName);
            AddParameter(systemName);
        }
    }
}
