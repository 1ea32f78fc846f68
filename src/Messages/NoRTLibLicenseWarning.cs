using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// No Easy Mode configuration due to missing Real-Time Library license.
    /// </summary>
    public class NoRTLibLicenseWarning : BaseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoRTLibLicenseWarning"/> class.
        /// </summary>
        /// <param name="platformName">Name of the connected hardware platform.</param>
        public NoRTLibLicenseWarning(string platformName)
            : base(Severity.Warning)
        {
            this.ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            this.MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            this.SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            // Code 48 in the download plugin module.
            this.MessageCode = 48;
            this.DialogFormat = DialogFormat.ShowOkButton | DialogFormat.ShowOnClient;
            // The plugin constructor passes the device name when the simple firmware license check
            // fails.
            AddParameter(platformName);
        }
    }
}
