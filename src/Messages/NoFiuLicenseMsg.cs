using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Some of the applications reject failed inputs, but there is no Failure Insertion configuration license.
    /// </summary>
    public class NoFiuLicenseMsg : BaseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoFiuLicenseMsg"/> class.
        /// </summary>
        public NoFiuLicenseMsg()
            : base(Severity.Warning)
        {
            // Module fields come from the plugin, so all its messages share one module identity.
            this.ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            this.MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            this.SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 49. Unlike the insufficient-license message, this one carries no parameters.
            this.MessageCode = 49;
            this.DialogFormat = DialogFormat.ShowOkButton | DialogFormat.ShowOnClient;
        }
    }
}
