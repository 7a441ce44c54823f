using System;
using System.Collections.Generic;
using System.Linq;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Utility.PrxConfig;
using Xunit;
using static Proxy.Mono.Master.CommonMaster.RemoteControlSessionInfo;

namespace Proxy.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: reading launch links, reusing entries, keeping two lists
    /// in step, and the session's own conversions.
    /// </summary>
    public class RuleTests : SettingsTest {
        /// <summary>
        /// Expected rows: "tcp" maps to WS on 2303, "wss" to WSS on 443, and "ssl|8443" to WSS on
        /// 8443, where the port after the bar outranks the one in the address.
        /// </summary>
        [Theory]
        [InlineData("GatewaySpecifier=gw&GatewayProtocol=tcp&HostKey=h", "WS", "gw", 2303, "h")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=wss&hostkey=h&w=k", "WSS", "gw", 443, "w=k")]
        [InlineData("gatewayspecifier=gw:9000&gatewayprotocol=ssl%7C8443&sessionkey=s", "WSS", "gw", 8443, "s")]
        public void LinkGivesProtocolAddressPortAndKey(String Query, String Protocol, String Address, Int32 Port, String ItemKey) {
            RemoteControlSessionInfo session = new RemoteControlSessionList().CreateOrFind(Link(Query));

            Assert.Equal(new Object[] { Protocol, Address, Port, ItemKey },
                         new Object[] { session.GatewayProtocol, session.GatewayAddress, session.GatewayPort, session.ItemKey });
        }

        /// <summary>
        /// The value after viewonly is not read: even "false" is expected to turn view-only on.
        /// Hostcaps 4 turns it on and 12 does not.
        /// </summary>
        [Theory]
        [InlineData("", false)]
        [InlineData("&viewonly=false", true)]
        [InlineData("&hostcaps=4", true)]
        [InlineData("&hostcaps=12", false)]
        public void ViewOnlyFollowsLinkAndHostCaps(String Extra, Boolean ViewOnly) {
            RemoteControlSessionInfo session = new RemoteControlSessionList().CreateOrFind(Link("gatewayspecifier=gw&gatewayprotocol=ws&hostkey=h" + Extra));

            Assert.Equal(ViewOnly, session.ViewOnly);
        }

        [Fact]
        public void SecondLinkReusesEntryAndKeepsToken() {
            var list = new RemoteControlSessionList("RecentRemoteControlSessions");
            // The '+' in the token must stay '+', while %2F decodes to '/'.
            RemoteControlSessionInfo first = list.CreateOrFind(Link("gatewayspecifier=gw&gatewayprotocol=ws&hostkey=h&t=a+b%2F"));

            // Same gateway and host key, so the first entry is expected back with its token kept
            // and the new hostname added.
            RemoteControlSessionInfo second = list.CreateOrFind(Link("gatewayspecifier=gw&gatewayprotocol=ws&hostkey=h&hostname=PC"));

            Assert.Same(first, second);
            Assert.Equal(new Object[] { "a+b/", true, "PC" }, new Object[] { second.Token, second.HadToken, second.Hostname });
        }

        /// <summary>
        /// Both lists share one stored setting, so a removal through one must reach the other
        /// before it saves.
        /// </summary>
        [Fact]
        public void TwoListsOnOneKeyStayInStepAfterRemoval() {
            var first = new RemoteControlSessionList("RecentRemoteControlSessions");
            String a = first.CreateOrFind("WS", "gw", 2303, ItemTypeEnum.Host, "A", "", "", "", "", -1).SessionKey;
            String b = first.CreateOrFind("WS", "gw", 2303, ItemTypeEnum.Host, "B", "", "", "", "", -1).SessionKey;
            var second = new RemoteControlSessionList("RecentRemoteControlSessions");

            first.Remove(a);
            String c = second.CreateOrFind("WS", "gw", 2303, ItemTypeEnum.Host, "C", "", "", "", "", -1).SessionKey;

            List<Dictionary<String, String>> saved;
            Global.Handler.GetValue("RecentRemoteControlSessions", out saved);
            Assert.Equal(new[] { b, c }, saved.Select(item => item["key"]).OrderBy(key => key));
            // The second list was built while a still existed, yet must no longer find it.
            Assert.Null(second.Find(a));
        }

        [Fact]
        public void PimSignonInfoRoundTripsAndNeedsAllThreeKeys() {
            var session = new RemoteControlSessionInfo("WS", "gw", 2303, ItemTypeEnum.Host, "h", "", "", "", "", -1);
            var pim = new Dictionary<String, String> { { "PIMSignonURL", "https://pim/?a=1,b%2" }, { "PIMSignonCookie", "c" }, { "PIMSignonCompleteURL", "d" } };
            session.PimSignonInfo = pim;

            // Writing back the string form must rebuild an equal dictionary.
            session.PimSignonInfoAsString = session.PimSignonInfoAsString;
            Assert.Equal(pim, session.PimSignonInfo);

            // Without PIMSignonCompleteURL the whole value is expected to be dropped.
            session.PimSignonInfoAsString = "PIMSignonURL%YQ==,PIMSignonCookie%Yg==";
            Assert.Null(session.PimSignonInfo);
        }

        /// <summary>
        /// Token auth is required only when ACCESSTOKEN is the sole method.
        /// </summary>
        [Theory]
        [InlineData("ACCESSTOKEN", true)]
        [InlineData("ACCESSTOKEN,PASSWORD", false)]
        [InlineData("", false)]
        public void TokenAuthIsRequiredOnlyForAccessTokenAlone(String Methods, Boolean Required) {
            var session = new RemoteControlSessionInfo("WS", "gw", 2303, ItemTypeEnum.Host, "h", "", "", "", "", -1) { SupportedAuthMethods = Methods };

            Assert.Equal(Required, session.RequiresTokenauth);
        }
    }
}
