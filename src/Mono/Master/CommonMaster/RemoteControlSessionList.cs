/*
 * Keeps RemoteControlSessionInfo entries in a dictionary keyed by a string built from protocol,
 * gateway address, port, item key and username. When a configuration key is given, the set is
 * mirrored to that saved setting. CreateOrFind and AddExisting first call RefreshListFromConfig so
 * the dictionary matches the setting before they change it. UpdateConfig then writes the whole set
 * back, either called directly or through the PropertyChange handler hooked on each persisted
 * entry. Additions and removals are reported as lists through ItemsAdded and ItemsRemoved. Without
 * a configuration key the list lives only in memory.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Master.CommonMaster
{
    public class RemoteControlSessionList {
        public delegate void ItemsAddedHandler(object sender, List<RemoteControlSessionInfo> ItemsAdded);
        public event ItemsAddedHandler ItemsAdded;

        public delegate void ItemsRemovedHandler(object sender, List<RemoteControlSessionInfo> ItemsRemoved);
        public event ItemsRemovedHandler ItemsRemoved;

        /// <summary>
        /// Loading runs before any caller can subscribe, so entries restored from the setting here
        /// raise ItemsAdded with no listener. An owner that needs to hook them must walk Keys after
        /// construction.
        /// </summary>
        public RemoteControlSessionList(String ConfigurationKey = null, Int32 MaximumItems = 0) {
            this.sessionList = new Dictionary<String, RemoteControlSessionInfo>();
            this.configurationKey = ConfigurationKey;

            RefreshListFromConfig();
        }

        public RemoteControlSessionInfo CreateOrFind(
            String Protocol,
            String GatewayAddress,
            Int32 Port,
            RemoteControlSessionInfo.ItemTypeEnum ItemType,
            String ItemKey,
            String Username,
            String Password,
            String Hostname,
            String Token,
            Int32 HostCaps
        )
        {
            // Refreshing inside the lock means a key already written to the setting is found and
            // reused instead of being built a second time.
            lock (sessionList) {
                RefreshListFromConfig();
                // Password, token, host name, item type and host caps are not part of the key. For
                // example, "WS", "gw", 2303, "h1", "alice" gives "WS-gw-2303-h1-alice" whatever
                // password is passed.
                String key = GenerateKey(Protocol, GatewayAddress, Port, ItemKey, Username);

                RemoteControlSessionInfo item = Find(key);
                if (item == null) {
                    item = new RemoteControlSessionInfo(Protocol, GatewayAddress, Port, ItemType, ItemKey, Username, Password, Hostname, Token, HostCaps);
                    item.SessionKey = key;
                    if (configurationKey != null)
                        item.PropertyChange += RemoteControlSessionInfoPropertyChange;

                    sessionList[key] = item;
                    NotifyItemsAdded(item);
                }
                else {
                    // A found entry keeps its stored password, and a token of "" leaves its stored
                    // token in place.
                    if (Token != "")
                        item.Token = Token;
                }

                if (item != null) {
                    // Applied to both new and found entries. Assigning Hostname raises
                    // PropertyChange, and for a persisted list the hooked handler rewrites the
                    // setting; this is how a newly created entry gets saved.
                    item.HostCaps = HostCaps;
                    item.Hostname = Hostname;
                }

                return item;
            }
        }

        /// <summary>
        /// Builds or finds an entry from a URL's query string. It throws WebConsoleURLException for
        /// a missing gateway address, a missing host or session key, a missing or unsupported
        /// protocol, or a bad port.
        /// </summary>
        public RemoteControlSessionInfo CreateOrFind(Uri Url) {
            // Break out provided URL into its components
            String queryValue = Url.Query;


            if (queryValue.Length > 0 && queryValue[0] == '?')
                queryValue = queryValue.Substring(1);

            // Keys are looked up by these exact lowercase names, and any key that is absent yields
            // "".
            Dictionary<String, String> queryParts = Utils.ConvertQueryToDictionary(queryValue);

            // Step 1 = Parse and confirm we have all necessary information.
            String GatewayAddress = Utils.ExtractFromDictionary(queryParts, "gatewayspecifier", "");
            String GatewayProtocol = Utils.ExtractFromDictionary(queryParts, "gatewayprotocol", "");
            String HostKey = Utils.ExtractFromDictionary(queryParts, "hostkey", "");
            String HostName = Utils.ExtractFromDictionary(queryParts, "hostname", "");
            // Alternate way to specify hostkey
            String WebKey = Utils.ExtractFromDictionary(queryParts, "w", "");
            String SessionKey = Utils.ExtractFromDictionary(queryParts, "sessionkey", "");

            String Username = Utils.ExtractFromDictionary(queryParts, "username", "");
            String Password = Utils.ExtractFromDictionary(queryParts, "password", "");
            String ViewOnly = Utils.ExtractFromDictionary(queryParts, "viewonly", "");
            String HostCaps = Utils.ExtractFromDictionary(queryParts, "hostcaps", "");
            String SessionName = Utils.ExtractFromDictionary(queryParts, "sessionname", "");
            String Token = Utils.ExtractFromDictionary(queryParts, "t", "");

            // A "w" value replaces any hostkey and is stored with a prefix, so w=abc gives the
            // item key "w=abc".
            if (WebKey != "")
                HostKey = "w=" + WebKey;

            // -----[ Confirm input and verify we have all necessary input to create an item ]-----
            if (GatewayAddress == "") {
                // The checks run in this order, so a URL missing several values reports the
                // gateway address first.
                throw new WebConsoleURLException(strings.Message_InvalidURL_MissingGatewayAddress);
            }

            if (SessionKey == "" && HostKey == "") {
                throw new WebConsoleURLException(strings.Message_InvalidURL_MissingHostOrSession);
            }

            if (GatewayProtocol == "") {
                throw new WebConsoleURLException(strings.Message_InvalidURL_MissingGatewayProtocol);
            }

            Int32 GatewayPort = 0;
            String GatewayType = "WS";
            String[] parts;
            // The protocol value has the form type|port. For example, "ssl|8443" gives WSS on
            // 8443, and "tcp" alone gives WS on the default port.
            parts = GatewayProtocol.Split('|');
            GatewayType = parts[0].Trim().ToUpper();
            // Each accepted alias collapses to WS or WSS, and any other type throws.
            if (GatewayType == "WS" || GatewayType == "TCP" || GatewayType == "TCP/IP") {
                GatewayType = "WS";
            }
            else if (GatewayType == "WSS" || GatewayType == "SSL") {
                GatewayType = "WSS";
            }
            else if (GatewayType == "UDP") {
                throw new WebConsoleURLException(strings.Message_InvalidURL_UDPProtocolNOTSupported);
            }
            else {
                throw new WebConsoleURLException(String.Format(strings.Message_InvalidURL_UnsupportedProtocol_Formatted, GatewayType));
            }

            if (parts.Length > 1) {
                try {
                    // A port that is not a number or does not fit in Int32 is reported as an
                    // invalid URL.
                    GatewayPort = Int32.Parse(parts[1]);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException) {
                    throw new WebConsoleURLException(strings.Message_InvalidURL_InvalidPort);
                }
            }
            else {
                // Without an explicit port, WS uses 2303 and WSS uses 443.
                GatewayPort = 2303;
                if (GatewayType == "WSS") {
                    GatewayPort = 443;
                }
            }

            // Check if gateway is specified using <gateway>:port
            parts = GatewayAddress.Split(':');
            // A port written as gw:9000 is dropped. The port always comes from the protocol value
            // or from the defaults above.
            if (parts.Length > 1) {
                GatewayAddress = parts[0];
            }
            int hostCaps;
            // A hostcaps that is missing or not a number keeps -1, every capability, so it does
            // not force view only.
            if (!Int32.TryParse(HostCaps, out hostCaps))
                hostCaps = -1;

            // With a host key, the entry is a Host item named by hostname. Otherwise it is a
            // Recording item keyed by sessionkey and named by sessionname.
            var session = CreateOrFind(GatewayType,
                                     GatewayAddress,
                                     GatewayPort,
                                     HostKey != "" ? RemoteControlSessionInfo.ItemTypeEnum.Host : RemoteControlSessionInfo.ItemTypeEnum.Recording,
                                     HostKey != "" ? HostKey : SessionKey,
                                     Username,
                                     Password,
                                     HostKey != "" ? HostName : SessionName,
                                     Token,
                                     hostCaps);

            // Any non-empty viewonly value, even "false", forces view only. So does a hostcaps
            // value without bit 8 set, for example hostcaps=0. This method only ever raises the
            // flag, never clears it.
            if ((ViewOnly != "") || !session.SupportsInputControl)
                session.ViewOnly = true;

            return session;
        }

        /// <summary>
        /// An entry whose SessionKey is already present is ignored, with no event and no save.
        /// Without a configuration key, UpdateConfig returns at once.
        /// </summary>
        public void AddExisting(RemoteControlSessionInfo Session) {
            lock (sessionList) {
                RefreshListFromConfig();

                if (!sessionList.ContainsKey(Session.SessionKey)) {
                    sessionList.Add(Session.SessionKey, Session);
                    NotifyItemsAdded(Session);

                    if (configurationKey != null)
                        Session.PropertyChange += RemoteControlSessionInfoPropertyChange;

                    UpdateConfig();
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown key. It neither refreshes from the setting nor takes the
        /// lock.
        /// </summary>
        public RemoteControlSessionInfo Find(String SessionKey) {
            return (sessionList.ContainsKey(SessionKey) ? sessionList[SessionKey] : null);
        }

        /// <summary>
        /// Makes the in-memory list match the saved setting. Entries no longer in the setting are
        /// unhooked, removed from the dictionary and reported as removed. New entries are built
        /// from the setting and reported as added.
        /// </summary>
        private void RefreshListFromConfig() {
            if (configurationKey == null)
                return;

            // Every current entry starts as a removal candidate and is struck off when its key
            // appears in the setting.
            List<RemoteControlSessionInfo> itemsToRemove = new List<RemoteControlSessionInfo>();
            if (sessionList != null) {
                foreach (var item in sessionList.Values) {
                    itemsToRemove.Add(item);
                }
            }

            List<RemoteControlSessionInfo> itemsAdded = new List<RemoteControlSessionInfo>();
            List<Dictionary<String, String>> configuredItems;

            // When the setting is absent, configuredItems stays null and the whole block is
            // skipped, so nothing is removed.
            Global.Handler.GetValue(configurationKey, out configuredItems);

            if (configuredItems != null) {
                foreach (Dictionary<string, string> configuredItem in configuredItems) {
                    if (sessionList.ContainsKey(configuredItem["key"])) {
                        itemsToRemove.Remove(sessionList[configuredItem["key"]]);
                    }
                    else {
                        try {
                            // Restored entries have no password or token. Their host caps start at
                            // -1 unless hostCaps was saved.
                            var item = new RemoteControlSessionInfo(
                                configuredItem["gatewayProtocol"],
                                configuredItem["gatewayAddress"],
                                Int32.Parse(configuredItem["gatewayPort"]),
                                configuredItem["itemType"] == "host" ? RemoteControlSessionInfo.ItemTypeEnum.Host : RemoteControlSessionInfo.ItemTypeEnum.Recording,
                                configuredItem["itemKey"],
                                configuredItem["username"],
                                "",
                                configuredItem["hostname"],
                                "",
                                -1
                            );

                            if (configuredItem.ContainsKey("hadToken")) {
                                item.HadToken = (String.Compare(configuredItem["hadToken"], "true", StringComparison.OrdinalIgnoreCase) == 0);
                            }

                            // pimSignonInfo is read only when supportedAuthMethods exists. A
                            // missing key here, or a bad number, date or Base64 value, throws and
                            // is caught below, which skips just that entry.
                            if (configuredItem.ContainsKey("supportedAuthMethods")) {
                                item.SupportedAuthMethods = configuredItem["supportedAuthMethods"];
                                item.PimSignonInfoAsString = configuredItem["pimSignonInfo"];
                            }

                            item.SessionKey = configuredItem["key"];
                            // The LastConnectTime setter raises PropertyChange, but the handler is
                            // attached only afterwards, so loading does not trigger UpdateConfig.
                            if (configuredItem.ContainsKey("lastConnectTime")) {
                                item.LastConnectTime = DateTime.Parse(configuredItem["lastConnectTime"]);
                            }

                            if (configuredItem.ContainsKey("hostCaps")) {
                                item.HostCaps = Int32.Parse(configuredItem["hostCaps"]);
                            }

                            if (configurationKey != null)
                                item.PropertyChange += RemoteControlSessionInfoPropertyChange;

                            sessionList[item.SessionKey] = item;
                            itemsAdded.Add(item);
                        }
                        catch (Exception e) {
                            Debug.Log.WriteWarning(2097152UL, "Error while parsing session list from configuration: {0}", e.Message);
                        }
                    }
                }

                // Candidates left over were not found in the setting; they are unhooked so their
                // later edits no longer rewrite it.
                foreach (RemoteControlSessionInfo item in itemsToRemove) {
                    item.PropertyChange -= RemoteControlSessionInfoPropertyChange;
                    sessionList.Remove(item.SessionKey);
                }
                // Both events fire even when their lists are empty, with removals reported before
                // additions.
                NotifyItemsRemoved(itemsToRemove);
                NotifyItemsAdded(itemsAdded);

            }
        }

        public RemoteControlSessionInfo this[String SessionKey] { get { return Find(SessionKey); } }

        /// <summary>
        /// An unknown key raises no event, but the setting is still rewritten.
        /// </summary>
        public void Remove(String SessionKey) {
            lock (sessionList) {
                RemoteControlSessionInfo item = Find(SessionKey);
                if (item != null) {
                    sessionList.Remove(SessionKey);

                    if (configurationKey != null)
                        item.PropertyChange -= RemoteControlSessionInfoPropertyChange;

                    NotifyItemsRemoved(item);
                }
                UpdateConfig();
            }
        }

        /// <summary>
        /// Returns a sorted copy, newest LastConnectTime first, so callers may remove entries while
        /// iterating over it.
        /// </summary>
        public IEnumerable<String> Keys {
            get {
                var keys = new List<String>(sessionList.Keys);
                keys.Sort(new RemoteControlSessionSortByLastConnectComparer(sessionList));
                return keys;
            }
        }

        public void Save() {
            UpdateConfig();
        }

        private class RemoteControlSessionSortByLastConnectComparer : IComparer<String> {
            private Dictionary<String, RemoteControlSessionInfo> sourceDictionary;
            public RemoteControlSessionSortByLastConnectComparer(Dictionary<String, RemoteControlSessionInfo> SourceDictionary) {
                this.sourceDictionary = SourceDictionary;
            }

            public int Compare(string x, string y) {
                // The arguments are swapped to sort in descending order, so an entry last
                // connected at 11:00 comes before one at 10:00.
                return sourceDictionary[y].LastConnectTime.CompareTo(sourceDictionary[x].LastConnectTime);
            }
        }

        /// <summary>
        /// Replaces the whole setting with one dictionary per entry. Password and token are never
        /// written, only whether a token was held.
        /// </summary>
        private void UpdateConfig() {
            if (configurationKey == null)
                return;

            var rcSessions = new List<Dictionary<String, String>>();

            foreach (var item in sessionList.Values) {
                var dictItem = new Dictionary<String, String>();
                dictItem["gatewayProtocol"] = item.GatewayProtocol;
                dictItem["gatewayAddress"] = item.GatewayAddress;
                dictItem["gatewayPort"] = String.Format("{0}", item.GatewayPort);
                dictItem["itemType"] = item.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Host ? "host" : "recording";
                dictItem["itemKey"] = item.ItemKey;
                dictItem["username"] = item.Username;
                dictItem["hostname"] = item.Hostname;
                dictItem["key"] = item.SessionKey;
                // Stored as a UTC RFC 1123 string, which RefreshListFromConfig reads back with
                // DateTime.Parse.
                dictItem["lastConnectTime"] = item.LastConnectTime.ToUniversalTime().ToString("r");
                dictItem["supportedAuthMethods"] = item.SupportedAuthMethods;
                dictItem["pimSignonInfo"] = item.PimSignonInfoAsString;
                dictItem["hadToken"] = item.HadToken ? "true" : "false";
                dictItem["hostCaps"] = item.HostCaps.ToString();

                rcSessions.Add(dictItem);
            }

            Global.Handler.SetValue(configurationKey, rcSessions);
        }

        private String GenerateKey(String GatewayProtocol, String GatewayAddress, Int32 GatewayPort, String ItemKey, String Username) {
            return String.Format("{0}-{1}-{2}-{3}-{4}", GatewayProtocol, GatewayAddress, GatewayPort, ItemKey, Username);
        }


        private Int32 MaxRecentItems {
            get { return GeneralSettings.Instance.MaximumListSize; }
        }

        /// <summary>
        /// Any property change on a persisted entry, such as Hostname or LastConnectTime, rewrites
        /// the whole setting.
        /// </summary>
        private void RemoteControlSessionInfoPropertyChange(RemoteControlSessionInfo sender) {
            UpdateConfig();
        }

        /// <summary>
        /// The single-item overloads wrap the entry in a one-element list, so subscribers always
        /// receive a list.
        /// </summary>
        private void NotifyItemsAdded(RemoteControlSessionInfo Item) {
            NotifyItemsAdded(new List<RemoteControlSessionInfo>(new RemoteControlSessionInfo[] { Item }));
        }
        private void NotifyItemsRemoved(RemoteControlSessionInfo Item) {
            NotifyItemsRemoved(new List<RemoteControlSessionInfo>(new RemoteControlSessionInfo[] { Item }));
        }
        private void NotifyItemsAdded(List<RemoteControlSessionInfo> Items) {
            if (ItemsAdded != null)
                ItemsAdded.Invoke(this, Items);
        }
        private void NotifyItemsRemoved(List<RemoteControlSessionInfo> Items) {
            if (ItemsRemoved != null)
                ItemsRemoved.Invoke(this, Items);
        }

        /// <summary>
        /// Gives subclasses the live dictionary, not a copy.
        /// </summary>
        protected Dictionary<String, RemoteControlSessionInfo> RawSessionList { get { return sessionList; } }

        private Dictionary<String, RemoteControlSessionInfo> sessionList;
        private String configurationKey;
    }
}
