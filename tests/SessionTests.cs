using System;
using System.Collections.Generic;
using System.Linq;
using Gateway;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Utility.PrxConfig;
using Xunit;
using static Proxy.Mono.Master.CommonMaster.RemoteControlSessionInfo;

namespace Proxy.Tests
{
    /// <summary>
    /// One test a job, through the session manager as the example joins it.
    /// </summary>
    public class SessionTests : SettingsTest {
        private static Uri GatewayLink(Int32 Port, String Query) {
            // The port goes after an encoded '|' in the protocol, and the address is local so the
            // test gateway is reached.
            return Link("gatewayspecifier=127.0.0.1&gatewayprotocol=ws%7C" + Port + "&" + Query);
        }

        [Fact]
        public void OpensSessionFromLaunchLink() {
            Int32 port = FreePort();
            GatewayServer gateway = StartGateway(port);
            var manager = new RemoteControlSessionManager();

            // "PC%201" must arrive decoded as "PC 1".
            RemoteControlSessionInfo session = manager.CreateOrFind(GatewayLink(port, "hostkey=H1&hostname=PC%201&username=bob"));

            Assert.Equal(new Object[] { "WS", "127.0.0.1", port, "H1", "PC 1", "bob", ItemTypeEnum.Host },
                         new Object[] { session.GatewayProtocol, session.GatewayAddress, session.GatewayPort, session.ItemKey, session.Hostname, session.Username, session.ItemType });
            // The session connects in the background, so the status is polled rather than read at
            // once.
            WaitUntil(() => session.Status == RemoteControlSessionStatus.Active);
            Assert.Contains(session.SessionKey, manager.GetActiveSessions());
            Assert.Contains(session.SessionKey, manager.GetRecentRemoteControlSessions());
            gateway.Stop();
        }

        /// <summary>
        /// Each link lacks or spoils one part, and the message must match exactly.
        /// </summary>
        [Theory]
        [InlineData("gatewayprotocol=ws&hostkey=h", "URL missing gateway address.")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=ws", "URL missing host or session.")]
        [InlineData("gatewayspecifier=gw&hostkey=h", "URL is missing the gateway protocol.")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=udp&hostkey=h", "UDP protocol is not supported.")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=http&hostkey=h", "Web URLs only support the WS protocol (you supplied HTTP)")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=ws%7Cabc&hostkey=h", "Invalid port specified.")]
        public void RefusesBadLink(String Query, String Message) {
            var manager = new RemoteControlSessionManager();

            var error = Assert.Throws<WebConsoleURLException>(() => manager.CreateOrFind(Link(Query)));

            Assert.Equal(Message, error.Message);
            // A refused link must leave nothing in the recent list.
            Assert.Empty(manager.GetRecentRemoteControlSessions());
        }

        [Fact]
        public void OpensRecordingFromParameters() {
            var manager = new RemoteControlSessionManager();

            // Recordings go to their own list and never to the recent hosts list.
            RemoteControlSessionInfo recording = manager.CreateOrFind("WS", "127.0.0.1", FreePort(), ItemTypeEnum.Recording, "S1", "Meeting");

            Assert.Equal(new[] { recording.SessionKey }, manager.GetRecordingSessions());
            Assert.Empty(manager.GetRecentRemoteControlSessions());
        }

        [Fact]
        public void RecentListOutlivesRestart() {
            var list = new RemoteControlSessionList("RecentRemoteControlSessions");
            RemoteControlSessionInfo host = list.CreateOrFind("WSS", "gw", 443, ItemTypeEnum.Host, "H1", "bob", "secret", "PC1", "token", 12);
            host.SupportedAuthMethods = "ACCESSTOKEN";
            host.PimSignonInfo = new Dictionary<String, String> { { "PIMSignonURL", "https://pim/?a=1,b" }, { "PIMSignonCookie", "c" }, { "PIMSignonCompleteURL", "https://pim/done" } };
            host.LastConnectTime = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            RemoteControlSessionInfo recording = list.CreateOrFind("WS", "gw", 2303, ItemTypeEnum.Recording, "S1", "", "", "Meeting", "", -1);
            List<Dictionary<String, String>> saved;
            Global.Handler.GetValue("RecentRemoteControlSessions", out saved);
            // A copy of the first entry with a new key and a port that is not a number. It is
            // expected to be skipped on reload, not to stop it.
            saved.Add(new Dictionary<String, String>(saved[0]) { ["key"] = "bad", ["gatewayPort"] = "none" });
            Global.Handler.SetValue("RecentRemoteControlSessions", saved);

            // A new handler reads the settings file afresh, which stands for a restart.
            Global.Handler = new ConfigHandler(SettingsPath);
            var reloaded = new RemoteControlSessionList("RecentRemoteControlSessions");

            // Saved order is kept: host first, then recording.
            Assert.Equal(new[] { host.SessionKey, recording.SessionKey }, reloaded.Keys);
            RemoteControlSessionInfo again = reloaded[host.SessionKey];
            // Token and password are expected back empty, while HadToken still records that a
            // token was given.
            Assert.Equal(new Object[] { "PC1", ItemTypeEnum.Host, host.LastConnectTime, true, 12, "ACCESSTOKEN", "", "" },
                         new Object[] { again.Hostname, again.ItemType, again.LastConnectTime, again.HadToken, again.HostCaps, again.SupportedAuthMethods, again.Token, again.Password });
            Assert.Equal(host.PimSignonInfo, again.PimSignonInfo);
            Assert.Equal(ItemTypeEnum.Recording, reloaded[recording.SessionKey].ItemType);
        }

        [Fact]
        public void RecentListIsNewestFirstAndCappedPerType() {
            // The cap applies to each item type apart, and the newest entry comes first.
            GeneralSettings.Instance.MaximumListSize = 2;
            var manager = new RemoteControlSessionManager();
            Int32 port = FreePort();
            var hosts = Enumerable.Range(1, 3).Select(i => manager.CreateOrFind("WS", "127.0.0.1", port, ItemTypeEnum.Host, "H" + i, "PC" + i).SessionKey).ToList();
            var recordings = Enumerable.Range(1, 3).Select(i => manager.CreateOrFind("WS", "127.0.0.1", port, ItemTypeEnum.Recording, "S" + i, "Meeting" + i).SessionKey).ToList();

            Assert.Equal(new[] { hosts[2], hosts[1] }, manager.GetRecentRemoteControlSessions());
            Assert.Equal(new[] { recordings[2], recordings[1] }, manager.GetRecordingSessions());

            // Lowering the cap takes effect on the next read without adding anything.
            GeneralSettings.Instance.MaximumListSize = 1;
            Assert.Equal(new[] { hosts[2] }, manager.GetRecentRemoteControlSessions());
            Assert.Equal(new[] { recordings[2] }, manager.GetRecordingSessions());

            manager.RemoveRecentSession(hosts[2]);
            // hosts[1] does not come back, so older entries are expected to be gone, not hidden.
            Assert.Empty(manager.GetRecentRemoteControlSessions());
        }

        [Fact]
        public void SessionGoesIdleWhenGatewayStopsAndStartsAgain() {
            Int32 port = FreePort();
            GatewayServer gateway = StartGateway(port);
            var manager = new RemoteControlSessionManager();
            RemoteControlSessionInfo session = manager.CreateOrFind(GatewayLink(port, "w=H1&viewonly=1"));
            WaitUntil(() => session.Status == RemoteControlSessionStatus.Active);
            // viewonly=1 holds only while the session is open. Closing resets it, as checked
            // below.
            Assert.True(session.ViewOnly);

            gateway.Stop();
            // RCSession turns null once the closed connection has been handled, and only then are
            // status and lists settled.
            WaitUntil(() => session.RCSession == null);
            Assert.Equal(RemoteControlSessionStatus.Idle, session.Status);
            Assert.DoesNotContain(session.SessionKey, manager.GetActiveSessions());
            Assert.False(session.ViewOnly);

            gateway = StartGateway(port);
            manager.StartSession(session);
            // Waiting for one open connection as well makes sure the restarted session really
            // reached the new gateway.
            WaitUntil(() => session.Status == RemoteControlSessionStatus.Active && gateway.OpenConnections == 1);
            Assert.Contains(session.SessionKey, manager.GetActiveSessions());
            // Removing from the recent list does not close the session. It leaves the active list
            // only when the gateway stops.
            manager.RemoveRecentSession(session.SessionKey);
            gateway.Stop();
            WaitUntil(() => session.RCSession == null);
            Assert.Empty(manager.GetActiveSessions());

            Boolean wentIdle = false;
            // The handler goes on before StartSession so an early Idle is not missed. '|=' keeps
            // it true whatever status follows.
            session.StatusChange += (sender, status) => wentIdle |= status == RemoteControlSessionStatus.Idle;
            // The gateway is down, so this start is expected to fail and fall back to Idle.
            manager.StartSession(session);
            WaitUntil(() => wentIdle && session.RCSession == null);
            Assert.Equal(RemoteControlSessionStatus.Idle, session.Status);
        }

        [Fact]
        public void SuspendClosesAndAwakeReopens() {
            Int32 port = FreePort();
            GatewayServer gateway = StartGateway(port);
            var manager = new RemoteControlSessionManager();
            RemoteControlSessionInfo session = manager.CreateOrFind(GatewayLink(port, "w=H1"));
            WaitUntil(() => session.Status == RemoteControlSessionStatus.Active && gateway.OpenConnections == 1);

            // Suspend must close the connection and awake must open it again for the same session
            // entry.
            manager.SystemSuspend();
            WaitUntil(() => gateway.OpenConnections == 0);
            manager.SystemAwake();
            WaitUntil(() => gateway.OpenConnections == 1);

            Assert.Equal(RemoteControlSessionStatus.Active, session.Status);
            Assert.Contains(session.SessionKey, manager.GetActiveSessions());
            gateway.Stop();
        }

        [Fact]
        public void PreferencesKeepSavedValuesAndRaiseChanges() {
            var saved = new ConfigHandler(SettingsPath + ".old");
            // Values are stored as strings and must be parsed on read.
            saved.SetValue("AppPreference_MaxRecentItems", "5");
            saved.SetValue("AppPreference_FitMode", "7");
            Global.Handler = new ConfigHandler(SettingsPath + ".old");
            var settings = new GeneralSettings();
            Int32 changes = 0;
            settings.SettingsChanged += (sender, e) => changes++;

            Assert.Equal(new Object[] { 5, GeneralSettings.FitModeType.Fit1To1, true, true, false, false },
                         new Object[] { settings.MaximumListSize, settings.FitMode, settings.ManageVisualEffects, settings.EnableAutoShareClipboard, settings.SuppressHostConsoleInput, settings.EnableManualEntryTab });

            settings.MaximumListSize = 9;
            settings.FitMode = GeneralSettings.FitModeType.FitToWindow;
            settings.ManageVisualEffects = false;
            settings.BlankHostScreen = true;
            settings.SuppressHostConsoleInput = true;
            settings.EnableAutoShareClipboard = false;
            // Each of the six setters must raise exactly one change.
            Assert.Equal(6, changes);

            // Reopening the file shows the new values were written to it, not only held in memory.
            Global.Handler = new ConfigHandler(SettingsPath + ".old");
            Assert.Equal(new Object[] { 9, GeneralSettings.FitModeType.FitToWindow, false, true, true, false },
                         new Object[] { settings.MaximumListSize, settings.FitMode, settings.ManageVisualEffects, settings.BlankHostScreen, settings.SuppressHostConsoleInput, settings.EnableAutoShareClipboard });
        }
    }
}
