using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Gateway;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Utility.PrxConfig;
using Xunit;

// The settings handler is shared by the whole library, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Proxy.Tests
{
    /// <summary>
    /// Gives each test its own settings file in a temporary folder, seeded with the preference
    /// defaults as the viewer's start seeds them.
    /// </summary>
    public abstract class SettingsTest : IDisposable {
        protected SettingsTest() {
            Global.Handler = new ConfigHandler(SettingsPath);
            new GeneralSettings();
        }

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        protected String SettingsPath {
            get { return Path.Combine(folder, "Settings.xml"); }
        }

        protected static Int32 FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Int32 port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        protected static GatewayServer StartGateway(Int32 Port) {
            var gateway = new GatewayServer(Port);
            gateway.Start();
            return gateway;
        }

        protected static void WaitUntil(Func<Boolean> Condition) {
            Assert.True(SpinWait.SpinUntil(Condition, TimeSpan.FromSeconds(10)));
        }

        protected static Uri Link(String Query) {
            return new Uri("rc://open?" + Query);
        }

        #region Fields
        private readonly String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        #endregion
    }
}
