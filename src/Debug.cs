namespace Proxy
{
    internal static class Debug
    {
        /// <summary>
        /// Shared logger for this assembly, created with the "Master" name.
        /// </summary>
        public static Proxy.Mono.Utility.PrxLog.Logger Log = new Mono.Utility.PrxLog.Logger ( @"Master" ) ;
    }
}
