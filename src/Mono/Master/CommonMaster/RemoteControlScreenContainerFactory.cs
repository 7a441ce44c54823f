namespace Proxy.Mono.Master.CommonMaster
{
    public abstract class RemoteControlScreenContainerFactory
    {
        /// <summary>
        /// Must be set by platform-specific code before CreateRemoteControlScreenContainer is
        /// called through it.
        /// </summary>
        public static RemoteControlScreenContainerFactory Instance { get ; set ; }

        public abstract IRemoteControlScreenContainer CreateRemoteControlScreenContainer ( RemoteControlSessionInfo SessionInfo ) ;
    }
}
