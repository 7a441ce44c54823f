// Stand-in for the remote-control gateway, a server this project does not have. It accepts
// WebSocket connections on 127.0.0.1, prints a line as each opens and as each closes, and holds
// each until its client closes it. It speaks no remote-control protocol.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Gateway
{
    public static class Program {
        /// <summary>
        /// Usage: Gateway [port]. Listens on port 2303 when none is given, until the process is
        /// stopped.
        /// </summary>
        public static void Main(String[] Args) {
            Int32 port = Args.Length > 0 ? Int32.Parse(Args[0]) : 2303;
            new GatewayServer(port).Start();
            Console.WriteLine("Gateway stand-in listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class GatewayServer {
        public GatewayServer(Int32 Port) {
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", Port));
        }

        public Int32 OpenConnections {
            get { lock (sockets) return sockets.Count; }
        }

        public void Start() {
            listener.Start();
            Task.Run(AcceptConnections);
        }

        /// <summary>
        /// Stops listening and closes every open connection.
        /// </summary>
        public void Stop() {
            listener.Close();
            lock (sockets) {
                foreach (WebSocket socket in sockets)
                    socket.Abort();
            }
        }

        private async Task AcceptConnections() {
            while (true) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) {
                    // The listener was stopped.
                    return;
                }
                _ = Hold(context);
            }
        }

        private async Task Hold(HttpListenerContext Context) {
            if (!Context.Request.IsWebSocketRequest) {
                Context.Response.StatusCode = 400;
                Context.Response.Close();
                return;
            }

            WebSocket socket = (await Context.AcceptWebSocketAsync(null)).WebSocket;
            EndPoint peer = Context.Request.RemoteEndPoint;
            lock (sockets)
                sockets.Add(socket);
            Console.WriteLine("opened {0}", peer);
            try {
                var buffer = new ArraySegment<Byte>(new Byte[4096]);
                while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) {
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) {
                // The connection broke, or Stop aborted it.
            }
            finally {
                lock (sockets)
                    sockets.Remove(socket);
                socket.Dispose();
                Console.WriteLine("closed {0}", peer);
            }
        }

        #region Fields
        private readonly HttpListener listener = new HttpListener();
        private readonly List<WebSocket> sockets = new List<WebSocket>();
        #endregion
    }
}
