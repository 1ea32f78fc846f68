namespace torneTec.HostCoreServer.DownloadManagement.Plugins
{
    /// <summary>
    /// The texts of the download progress.
    /// </summary>
    internal static class TextResources
    {
        /// <summary>{0}: the file name of the build result.</summary>
        internal const string PreparingDownloadProgressMsg = "Preparing the download of {0}.";

        /// <summary>
        /// Unlike the other texts, this one has no placeholder, so it is shown without any format
        /// argument.
        /// </summary>
        internal const string CheckingCompatibilityProgressMsg = "Checking the hardware compatibility.";

        /// <summary>{0}: the application.</summary>
        internal const string UnloadingApplicationProgressMsg = "Unloading the application {0}.";

        /// <summary>{0}: the application part.</summary>
        internal const string LoadingApplicationProgressMsg = "Loading the application {0}.";
    }
}
