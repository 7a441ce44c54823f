using System;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Raised for a launch link that cannot be opened. The message is shown to the user as it is.
    /// </summary>
    public class WebConsoleURLException : Exception {
        public WebConsoleURLException(String Message) : base(Message) {
        }
    }
}
