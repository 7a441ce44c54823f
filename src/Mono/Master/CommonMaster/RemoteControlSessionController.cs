using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Holds one session's WebSocket connection to its gateway. The session is Active while the
    /// connection is open; when it closes or cannot be made, the session goes Idle and
    /// ConnectionClosed is raised. No remote-control protocol is spoken over it.
    /// </summary>
    public class RemoteControlSessionController {
        public delegate void ConnectionClosedHandler(RemoteControlSessionInfo SessionInfo);
        public event ConnectionClosedHandler ConnectionClosed;

        public RemoteControlSessionController(RemoteControlSessionInfo SessionInfo) {
            this.sessionInfo = SessionInfo;
        }

        /// <summary>
        /// Returns at once. The connection is opened in the background.
        /// </summary>
        public void Connect() {
            ClientWebSocket socket = new ClientWebSocket();
            lock (this) {
                currentSocket = socket;
            }
            Task.Run(() => Run(socket));
        }

        /// <summary>
        /// Closes the connection, but the session stays Active and ConnectionClosed is not raised.
        /// </summary>
        public void Suspend() {
            ClientWebSocket socket;
            lock (this) {
                socket = currentSocket;
                currentSocket = null;
            }
            if (socket != null)
                socket.Abort();
        }

        /// <summary>
        /// Opens the connection again after Suspend. Does nothing while one is open.
        /// </summary>
        public void Awake() {
            if (currentSocket == null)
                Connect();
        }

        private async Task Run(ClientWebSocket Socket) {
            Uri gatewayUri = new Uri(String.Format("{0}://{1}:{2}/", sessionInfo.GatewayProtocol == "WSS" ? "wss" : "ws", sessionInfo.GatewayAddress, sessionInfo.GatewayPort));
            Boolean opened = false;
            try {
                await Socket.ConnectAsync(gatewayUri, CancellationToken.None);
                opened = true;
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Active;

                var buffer = new ArraySegment<Byte>(new Byte[4096]);
                while ((await Socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) {
                }
            }
            catch (Exception e) {
                if (!opened)
                    Debug.Log.WriteWarning(2097152UL, "Could not connect to {0}: {1}", gatewayUri, e.Message);
            }
            finally {
                Socket.Dispose();
            }

            // A connection closed by Suspend is no longer the current one.
            lock (this) {
                if (currentSocket != Socket)
                    return;
                currentSocket = null;
            }
            sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Idle;
            if (ConnectionClosed != null)
                ConnectionClosed.Invoke(sessionInfo);
        }

        #region Fields
        private RemoteControlSessionInfo sessionInfo;
        private ClientWebSocket currentSocket;
        #endregion
    }
}
