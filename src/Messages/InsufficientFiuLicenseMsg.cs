using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DownloadManagement.Plugins;

namespace torneTec.HostCoreServer.DownloadManagement.Messages
{
    /// <summary>
    /// Some of the applications reject failed inputs, but the Failure Insertion configuration license is insufficient.
    /// </summary>
    public class InsufficientFiuLicenseMsg : BaseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InsufficientFiuLicenseMsg"/> class.
        /// </summary>
        /// <param name="requiredFiu">The number of FIUs needed.</param>
        /// <param name="availableFiu">The number of available FIUs.</param>
        public InsufficientFiuLicenseMsg(int requiredFiu, int availableFiu)
            : base(Severity.Warning)
        {
            // Module identity comes from the download plugin constants, shared by all its
            // messages.
            this.ModuleName = DownloadPlugin_SmartHiL.MODULE_NAME;
            this.MainModuleNumber = DownloadPlugin_SmartHiL.MODULE_MAIN_NR;
            this.SubModuleNumber = DownloadPlugin_SmartHiL.MODULE_SUB_NR;
            this.MessageCode = 50;
            this.DialogFormat = DialogFormat.ShowOkButton | DialogFormat.ShowOnClient;
            // Parameters go in order: required count, then available count, e.g. 4 required
            // against 2 available.
            AddParameter(requiredFiu);
            AddParameter(availableFiu);
        }
    }
}
