namespace BELNERIXUpdater
{
    /// <summary>
    /// Optional command-line overrides.
    /// </summary>
    internal class UpdaterOptions
    {
        /// <summary>
        /// Null means the configured location is used.
        /// </summary>
        public string ManifestSource;
        public bool Force;
        public bool DryRun;
    }
}
