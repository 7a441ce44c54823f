/*
 * Coordinates two RemoteControlSessionList instances: a recent list saved under the
 * "RecentRemoteControlSessions" setting and an active list held only in memory. Opening a session
 * finds or creates it in the recent list, starts a RemoteControlSessionController for it, adds it
 * to the active list, trims the recent list per item type and saves. StatusChange events from
 * recent entries move them into and out of the active list. List events are passed on as
 * ActiveListChanged and RecentListChanged.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Master.CommonMaster
{
    public class RemoteControlSessionManager {
        public static RemoteControlSessionManager Instance;

        public event EventHandler ActiveListChanged;
        public event EventHandler RecentListChanged;

        public RemoteControlSessionManager() {
            activeSessions = new RemoteControlSessionList();
            activeSessions.ItemsAdded += ActiveRemoteControlSessionListItemsAdded;
            activeSessions.ItemsRemoved += ActiveRemoteControlSessionListItemsRemoved;

            // Entries loaded here were added before the handlers below existed, so the loop after
            // this hooks their StatusChange by hand. Later additions are hooked by
            // RemoteControlSessionListItemsAdded.
            recentSessions = new RemoteControlSessionList("RecentRemoteControlSessions");
            recentSessions.ItemsAdded += RemoteControlSessionListItemsAdded;
            recentSessions.ItemsRemoved += RemoteControlSessionListItemsRemoved;
            foreach (String key in recentSessions.Keys) {
                recentSessions[key].StatusChange += RemoteControlSessionStatusChanged;
            }

            GeneralSettings.Instance.SettingsChanged += GeneralSettingsChangedHandler;
        }

        public RemoteControlSessionInfo CreateOrFind(Uri Url) {
            // StartSession runs before TrimRecentItems so that a newly started entry carries the
            // newest LastConnectTime and sorts first in Keys.
            RemoteControlSessionInfo item = recentSessions.CreateOrFind(Url);
            StartSession(item);
            activeSessions.AddExisting(item);
            TrimRecentItems();
            recentSessions.Save();
            return item;
        }

        public RemoteControlSessionInfo CreateOrFind(String Protocol, String GatewayAddress, Int32 Port, RemoteControlSessionInfo.ItemTypeEnum ItemType, String ItemKey, String Hostname) {
            // Username, password and token are empty, so the empty username becomes part of the
            // session key. Host caps of -1 keeps input control allowed.
            RemoteControlSessionInfo item = recentSessions.CreateOrFind(Protocol, GatewayAddress, Port, ItemType, ItemKey, "", "", Hostname, "", -1);
            StartSession(item);
            activeSessions.AddExisting(item);
            TrimRecentItems();
            recentSessions.Save();
            return item;
        }

        public void StartSession(RemoteControlSessionInfo SessionInfo) {
            // A controller is created only when none exists.
            // OnRemoteControlSessionConnectionClosed clears it, which allows a later reconnect.
            if (SessionInfo.RCSession == null) {
                var rcSession = new RemoteControlSessionController(SessionInfo);
                rcSession.ConnectionClosed += OnRemoteControlSessionConnectionClosed;
                SessionInfo.RCSession = rcSession;
                rcSession.Connect();
                // Setting the time makes the persisted recent list save itself through
                // PropertyChange, and it changes the sort order that listeners show.
                SessionInfo.LastConnectTime = DateTime.Now;
                NotifyRecentListChanged();
            }
        }

        public RemoteControlSessionInfo this[String SessionKey] {
            get {
                // The recent list is searched first and the active list only as a fallback.
                var retVal = recentSessions.Find(SessionKey);
                if (retVal == null)
                    retVal = activeSessions.Find(SessionKey);

                return retVal;
            }
        }

        public IEnumerable<String> GetActiveSessions() {
            return activeSessions.Keys;
        }

        public IEnumerable<String> GetRecentRemoteControlSessions() {
            return GetRecentSessionsOfType(RemoteControlSessionInfo.ItemTypeEnum.Host);
        }

        public IEnumerable<String> GetRecordingSessions() {
            return GetRecentSessionsOfType(RemoteControlSessionInfo.ItemTypeEnum.Recording);
        }

        public void RemoveRecentSession(String SessionKey) {
            recentSessions.Remove(SessionKey);
        }

        public void SystemSuspend() {
            // Keys is a copy, so iteration is unaffected by changes to the list. Entries without a
            // controller are skipped.
            foreach (String key in activeSessions.Keys) {
                if ((activeSessions[key] != null) && (activeSessions[key].RCSession != null))
                    activeSessions[key].RCSession.Suspend();
            }
        }

        public void SystemAwake() {
            foreach (String key in activeSessions.Keys) {
                if ((activeSessions[key] != null) && (activeSessions[key].RCSession != null))
                    activeSessions[key].RCSession.Awake();
            }
        }

        #region Private Functions
        /// <summary>
        /// Filtering keeps the newest-first order that Keys returns.
        /// </summary>
        private IEnumerable<String> GetRecentSessionsOfType(RemoteControlSessionInfo.ItemTypeEnum ItemType) {
            List<String> filteredList = new List<String>();
            foreach (String key in recentSessions.Keys) {
                if (recentSessions[key].ItemType == ItemType)
                    filteredList.Add(key);
            }

            return filteredList;
        }

        private Int32 MaxRecentItems {
            get { return GeneralSettings.Instance.MaximumListSize; }
        }



        private void RemoteControlSessionStatusChanged(RemoteControlSessionInfo sender, RemoteControlSessionInfo.RemoteControlSessionStatus status) {
            if (status == RemoteControlSessionInfo.RemoteControlSessionStatus.Idle) {
                activeSessions.Remove(sender.SessionKey);
                // View only is cleared when a session goes idle, so a flag set from one URL does
                // not carry over to the next connect.
                sender.ViewOnly = false;
            }
            else if (status == RemoteControlSessionInfo.RemoteControlSessionStatus.Active) {
                // AddExisting ignores a session that is already active.
                activeSessions.AddExisting(sender);
            }
        }

        /// <summary>
        /// Keeps the newest MaxRecentItems entries of each item type, counting in Keys order. With
        /// a limit of 2 and hosts A, B, C from newest to oldest, only C is removed; a limit of 0
        /// removes every entry.
        /// </summary>
        private void TrimRecentItems() {
            List<String> sessionsToRemove = new List<String>();

            Int32 hostCount = 0;
            Int32 recordingCount = 0;

            Int32 maximumListSize = this.MaxRecentItems;

            foreach (string key in recentSessions.Keys) {
                var session = recentSessions[key];
                if (session.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Host) {
                    hostCount++;

                    if (hostCount > maximumListSize)
                        sessionsToRemove.Add(session.SessionKey);
                }
                else if (session.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Recording) {
                    recordingCount++;

                    if (recordingCount > maximumListSize)
                        sessionsToRemove.Add(session.SessionKey);
                }
            }

            // Removal happens after the scan, and each Remove rewrites the saved setting.
            foreach (var sessionKey in sessionsToRemove) {
                recentSessions.Remove(sessionKey);
            }
        }
        private void RemoteControlSessionListItemsAdded(object sender, List<RemoteControlSessionInfo> ItemsAdded) {
            foreach (RemoteControlSessionInfo info in ItemsAdded) {
                // RecentListChanged fires once per item, so an empty list raises nothing.
                info.StatusChange += RemoteControlSessionStatusChanged;
                NotifyRecentListChanged();
            }
        }

        private void RemoteControlSessionListItemsRemoved(object sender, List<RemoteControlSessionInfo> ItemsRemoved) {
            foreach (RemoteControlSessionInfo info in ItemsRemoved) {
                // A session that is still active keeps its handler, so it leaves the active list
                // when it goes idle.
                if (activeSessions.Find(info.SessionKey) != info)
                    info.StatusChange -= RemoteControlSessionStatusChanged;
                NotifyRecentListChanged();
            }
        }

        private void OnRemoteControlSessionConnectionClosed(RemoteControlSessionInfo SessionInfo) {
            // Unhooking and clearing RCSession lets the next StartSession build a fresh
            // controller.
            SessionInfo.RCSession.ConnectionClosed -= OnRemoteControlSessionConnectionClosed;
            SessionInfo.RCSession = null;
        }

        private void ActiveRemoteControlSessionListItemsAdded(object sender, List<RemoteControlSessionInfo> ItemsAdded) {
            NotifyActiveListChanged();
        }

        private void ActiveRemoteControlSessionListItemsRemoved(object sender, List<RemoteControlSessionInfo> ItemsRemoved) {
            NotifyActiveListChanged();
        }

        private void NotifyActiveListChanged() {
            if (ActiveListChanged != null)
                ActiveListChanged.Invoke(this, new EventArgs());
            }

        private void NotifyRecentListChanged() {
            if (RecentListChanged != null)
                RecentListChanged.Invoke(this, new EventArgs());
            }


        /// <summary>
        /// Any settings change re-applies the limit, which drops entries when MaximumListSize was
        /// lowered.
        /// </summary>
        private void GeneralSettingsChangedHandler(object sender, EventArgs e) {
            TrimRecentItems();
        }
        #endregion Private Functions

        #region Fields
        private RemoteControlSessionList activeSessions;
        private RemoteControlSessionList recentSessions;
        #endregion
    }
}
