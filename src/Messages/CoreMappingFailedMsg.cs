using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// The manual core selection failed.
    /// </summary>
    public class CoreMappingFailedMsg : BaseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CoreMappingFailedMsg"/> class.
        /// </summary>
        /// <param name="applName">The name of the application that could not be mapped, so the message can be more specific.</param>
        public CoreMappingFailedMsg(string applName)
            : base(Severity.Error)
        {
            // Module fields come from the download plugin constants, so all its messages share
            // module 211/49.
            this.ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            this.MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            this.SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 47 keeps this message apart from codes 48 to 50, which the other plugin
            // messages use.
            this.MessageCode = 47;
            this.DialogFormat = DialogFormat.ShowOkButton | DialogFormat.ShowOnClient;
            // The application name is the only parameter.
            AddParameter(applName);
        }
    }
}
