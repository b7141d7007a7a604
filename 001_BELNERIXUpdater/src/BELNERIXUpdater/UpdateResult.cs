namespace BELNERIXUpdater
{
    /// <summary>
    /// The outcome of an updater run. Each value is the process exit code that --help lists.
    /// </summary>
    internal enum UpdateResult
    {
        NoUpdateAvailable = 0,
        Updated = 1,
        Failed = 2,
        RolledBack = 3,
        NotConfigured = 4
    }
}
