namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// The peer a session is connected to. Nothing in this library reads it yet.
    /// </summary>
    public class PeerConnectionInfo
    {
    }
}
