using System;
using System.Collections.Generic;
using System.Text;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Holds the connection parameters for one host or recording reached through a gateway, plus
    /// the state gathered while it is in use. Changes to Hostname or LastConnectTime raise
    /// PropertyChange, which a persisted list uses to save itself again.
    /// </summary>
    public class RemoteControlSessionInfo {

        /// <summary>
        /// Bit flags reported by the host. They are tested against HostCaps with a bitwise AND, so
        /// new members must be single bits.
        /// </summary>
        public enum HostCapsEnum {
            FEATURE_INPUTCONTROL = 0x00000008
        }

        public enum ItemTypeEnum {
            Host,
            Recording
        }

        public enum RemoteControlSessionStatus {
            Idle,
            Active
        }

        public delegate void RemoteControlSessionStatusChangeHandler(RemoteControlSessionInfo sender, RemoteControlSessionStatus status);
        public event RemoteControlSessionStatusChangeHandler StatusChange;

        public delegate void RemoteControlSessionPropertyChangeHandler(RemoteControlSessionInfo sender);
        public event RemoteControlSessionPropertyChangeHandler PropertyChange;

        public PeerConnectionInfo Peer;
        

        /// <summary>
        /// The caps are set before SetConnectionParameters, and that call sets hadToken again from
        /// the token it receives. No change events are raised here, because no handler can be
        /// attached yet.
        /// </summary>
        public RemoteControlSessionInfo(string Protocol, string GatewayAddress, int Port, ItemTypeEnum ItemType, string ItemKey, string Username, String Password, String Hostname, String Token, Int32 HostCaps) {
            this.rcScreen = null;
            this.viewOnly = false;
            this.hostCaps = HostCaps;
            this.currentSessionStatus = RemoteControlSessionStatus.Idle;
            this.hadToken = false;
            this.supportedAuthMethods = "";
            this.SetConnectionParameters(Protocol, GatewayAddress, Port, ItemType, ItemKey, Username, Password, Hostname, Token);
        }

        /// <summary>
        /// Example: HostCaps 0x0C has bit 0x08 set, so this returns true. HostCaps -1 has every bit
        /// set, so it also returns true.
        /// </summary>
        public bool SupportsInputControl {
            get {
                return (hostCaps & (int)HostCapsEnum.FEATURE_INPUTCONTROL) != 0;
            }
        }

        public String SessionKey { get; set; }

        /// <summary>
        ///     Username/password used for authentication
        /// </summary>
        public String Username {
            get { return username; }
            set { username = value; }
        }

        public String Password {
            get { return password; }
            set { password = value; }
        }

        /// <summary>
        ///     Access token (optional) This can be used for token based authentication. In this case you can lave the password field blank.
        /// </summary>
        public String Token {
            get { return token; }
            // hadToken follows the token here. Setting null or "" clears it, so restore HadToken
            // afterwards if the record should still show that a token was once used.
            set {
                token = value;
                hadToken = !String.IsNullOrEmpty(token);
            }
        }

        /// <summary>
        /// Saved in the recent list in place of the token itself. The setter lets a reloaded entry
        /// keep the flag even though it is rebuilt with an empty token.
        /// </summary>
        public bool HadToken {
            get { return hadToken; }
            set { hadToken = value; }
        }

        public String GatewayAddress {
            get { return gatewayAddress; }
        }

        public String GatewayProtocol {
            get { return gatewayProtocol; }
        }

        public String ItemKey {
            get { return itemKey; }
        }

        /// <summary>
        ///     If we are currently connected to a host, this field will contain the
        ///     container for the rendered remote control session.
        /// </summary> 
        public IRemoteControlScreenContainer RCScreen {
            get { return rcScreen; }
        }

        /// <summary>
        ///     If we have valid connection information, this field will contain the
        ///     hostname field sent by the gateway.
        /// </summary> 
        public String Hostname {
            get { return hostName; }
            set {
                hostName = value;
                NotifyPropertyChange();
            }
        }

        /// <summary>
        ///     Gateway port we want to connect to
        /// </summary>
        public int GatewayPort {
            get { return gatewayPort; }
        }

        public ItemTypeEnum ItemType {
            get { return itemType; }
        }
        /// <summary>
        ///     This is the "nice" UI friendly name used for this gateway. Currently just the gateway address.
        /// </summary> 
        public String GatewayDisplayString {
            get {
                return String.Format("{0}", GatewayAddress, GatewayPort, GatewayProtocol);
            }
        }
                                      
       /// <summary>
       ///     The last time we connected using this connection information
       /// </summary>
        public DateTime LastConnectTime {
            get { return lastConnectTime; }
            set { lastConnectTime = value; NotifyPropertyChange(); }
        }

        public bool ViewOnly {
            get { return viewOnly; }
            set { viewOnly = value; }
        }

        public int HostCaps {
            get { return hostCaps; }
            set { hostCaps = value; }
        }

        public RemoteControlSessionController RCSession { get; internal set; }

        /// <summary>
        ///     Current status of this session (active/idle)
        /// </summary>
        public RemoteControlSessionStatus Status {
            get { return currentSessionStatus; }
            // Every assignment raises StatusChange, including one that repeats the current status.
            // The manager adds the session to the active list or removes it from there in
            // response.
            internal set {
                currentSessionStatus = value;
                NotifyStatusChange();
            }
        }

        /// <summary>
        /// Indicates if access token authentication is required to log in
        /// </summary>
        public bool RequiresTokenauth {
            // Only an exact, case-sensitive match of the whole string counts. A list holding
            // ACCESSTOKEN next to other methods returns false.
            get { return !String.IsNullOrEmpty(supportedAuthMethods) && supportedAuthMethods == "ACCESSTOKEN"; }
        }

        /// <summary>
        /// String containing list of supported authentication methods (generated by the host)
        /// </summary>
        public String SupportedAuthMethods {
            // Never returns null, so the value can be written straight into the saved settings.
            get { return String.IsNullOrEmpty(supportedAuthMethods) ? "" : supportedAuthMethods; }
            set { supportedAuthMethods = value;}
        }

        /// <summary>
        ///     Dictionary containing the following post sign in URLs.
        ///     <para>   PIMSignonURL          =>    if exists then this is website that will sign in to PIM </para>
        ///     <para>   PIMSignonCookie       =>    this is the cookie name that will be checked for PIM authentication</para>
        ///     <para>   PIMSignonCompleteURL  =>    This is the url that will be shown after a complete PIM signon process</para> 
        /// </summary>
        public Dictionary<String, String> PimSignonInfo {
            get { return pimSignonInfo; }
            set { pimSignonInfo = value; }
        }

        /// <summary>
        ///     Convert <see cref="PimSignonInfo"/> dictionary into a string that looks like this:
        ///     <para>   PIMSignonURL%{Base64 Encoded Value}, PIMSignonCookie%{Base64 Encoded Value}, PIMSignonCompleteURL%{Base64 Encoded Value}</para>
        /// </summary>
        public String PimSignonInfoAsString {
            // Example: {"PIMSignonURL": "a"} becomes "PIMSignonURL%YQ==". Base64 keeps commas and
            // percent signs in a value from breaking the split used by the setter. Keys are
            // written as they are, so a key must not contain ',' or '%'.
            get {
                if ((pimSignonInfo == null) || (pimSignonInfo.Count == 0))
                    return "";

                StringBuilder retVal = new StringBuilder();
                foreach (String key in pimSignonInfo.Keys) {
                    retVal.AppendFormat("{0}%{1},", key, Convert.ToBase64String((new UTF8Encoding()).GetBytes(pimSignonInfo[key])));
                }
                return retVal.ToString().TrimEnd(',');
            }
            // Any earlier dictionary is discarded first, so an empty or null string disables PIM.
            set {
                pimSignonInfo = null;
                if (String.IsNullOrEmpty(value))
                    return;

                // A piece without '%' is skipped, and so is a piece with more than one '%'. Base64
                // text never contains '%', so a valid pair always splits into exactly two parts.
                foreach (String pair in value.Split(',')) {
                    if (pair.Contains("%")) {
                        String[] parts = pair.Split('%');
                        if (parts.Length == 2) {
                            if (pimSignonInfo == null)
                                pimSignonInfo = new Dictionary<String, String>();

                            // Invalid Base64 throws FormatException, and a key that appears twice
                            // makes Add throw. Either one leaves the dictionary partly filled, and
                            // the three-key check below is skipped.
                            byte[] values = Convert.FromBase64String(parts[1].Trim());
                            pimSignonInfo.Add(parts[0].Trim(), (new UTF8Encoding()).GetString(values, 0, values.Length));
                        }
                    }
                }

                // NOTE
                // If any of the values are missing, then simply mark PIM now to disabled.

                if (pimSignonInfo != null) {
                    // All three keys must be present, or the whole dictionary is set to null.
                    if (!pimSignonInfo.ContainsKey("PIMSignonURL") || 
                        !pimSignonInfo.ContainsKey("PIMSignonCompleteURL") || 
                        !pimSignonInfo.ContainsKey("PIMSignonCookie")) 
                    {
                        pimSignonInfo = null;
                    }
                }
            }
        }

        /// <summary>
        /// Does not raise PropertyChange or StatusChange, even though Hostname is replaced. Callers
        /// that need a save must arrange it themselves.
        /// </summary>
        public void SetConnectionParameters(string Protocol, string GatewayAddress, int Port, ItemTypeEnum ItemType, string ItemKey, string Username, String Password, String Hostname, String Token) {
            gatewayProtocol = Protocol;
            gatewayAddress = GatewayAddress;
            gatewayPort = Port;
            itemKey = ItemKey;
            itemType = ItemType;
            username = Username;
            password = Password;
            token = Token;
            hostName = Hostname;
            hadToken = !String.IsNullOrEmpty(token);
        }

        public override string ToString() {
            return String.Format("{0} [{1}] @ {2}|{3}|{4} as {5}", itemKey, itemType.ToString(), gatewayAddress, gatewayProtocol, gatewayPort, username);
        }

        /// <summary>
        /// Listeners run on the caller's thread. For list and manager callers that is inside the
        /// lock on the session list.
        /// </summary>
        private void NotifyStatusChange() {
            if (StatusChange != null)
                StatusChange.Invoke(this, currentSessionStatus);

        }

        private void NotifyPropertyChange() {
            if (PropertyChange != null)
                PropertyChange.Invoke(this);

        }

        #region Fields
        private String gatewayProtocol;
        private String gatewayAddress;
        private Int32 gatewayPort;
        private String itemKey;
        private ItemTypeEnum itemType;
        private String username;
        private String password;
        private String token;
        private Boolean hadToken;
        private String hostName;
        private DateTime lastConnectTime;
        private Boolean viewOnly;
        private Int32 hostCaps;
        private String supportedAuthMethods;
        private Dictionary<String, String> pimSignonInfo;
        private IRemoteControlScreenContainer rcScreen;
        private RemoteControlSessionStatus currentSessionStatus;
        #endregion
    }
}
