/*
 * Carries one settable flag, HasInternalLoadRejectionChanges, and has no behaviour of its own.
 */
namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    internal class FiuConfigCheckResult
    {
        internal bool HasInternalLoadRejectionChanges { get; set; }
    }
}
