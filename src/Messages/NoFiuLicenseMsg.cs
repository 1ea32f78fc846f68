using torneTec.Common.MessageHandler;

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
            this.ModuleName = "DownloadPlugin_TypeA";
            this.MainModuleNumber = 211;
            this.SubModuleNumber = 49;
            this.MessageCode = 49;
            this.DialogFormat = DialogFormat.ShowOkButton | DialogFormat.ShowOnClient;
        }
    }
}
