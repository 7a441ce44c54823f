namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// The view that renders a session. Platform code implements it and hands it out through
    /// RemoteControlScreenContainerFactory.Instance.
    /// </summary>
    public interface IRemoteControlScreenContainer {
    }
}
