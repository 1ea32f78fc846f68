using torneTec.Common.MessageHandler;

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
            this.ModuleName = "DownloadPlugin_TypeA";
            this.MainModuleNumber = 211;
            this.SubModuleNumber = 49;
            this.MessageCode = 48;
            this.DialogFormat = DialogFormat.ShowOkButton | DialogFormat.ShowOnClient;
            AddParameter(platformName);
        }
    }
}
