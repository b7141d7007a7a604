using System;

namespace QuaveRex.Helper
{
    /// <summary>The version of the running service build, as the updater expects it in LASTSTARTEDVERSION.</summary>
    public static class VersionInfo
    {
        public static Version Current => typeof(VersionInfo).Assembly.GetName().Version;
    }
}
