namespace QuaveRex.Helper
{
    /// <summary>Settings the source connectors and the stages share.</summary>
    public static class BelnerixConfig
    {
        private static readonly string registeryPath = @"SOFTWARE\Talvolia\BELNERIXServiceSetup";
        private const int DefaultQueryTimeoutSeconds = 600;

        /// <summary>Longest span, in days, that one transaction read covers.</summary>
        public const int TransactionWindowDays = 30;

        /// <summary>DATATRANSFERDURATION when it is positive; otherwise ten minutes.</summary>
        public static int QueryTimeoutSeconds
        {
            get
            {
                int value = RegistryHelper.ReadRegistryKey<int>("DATATRANSFERDURATION", registeryPath);
                return value > 0 ? value : DefaultQueryTimeoutSeconds;
            }
        }
    }
}
