using System;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// Writes each message as one line to standard error, with the logger's name and the category.
    /// </summary>
    public class Logger
    {
        public Logger ( String Name )
        {
            this.name = Name ;
        }

        public void WriteWarning ( UInt64 Category, String Format, params Object[] Args )
        {
            Console.Error.WriteLine ( "{0} warning [{1}]: {2}", name, Category, String.Format ( Format, Args ) ) ;
        }

        #region Fields
        private String name ;
        #endregion
    }
}
