using System;
using Proxy.Mono.Master.CommonMaster;

namespace Launch
{
    /// <summary>
    /// Opens a session for each launch link on the command line, then lists the recent hosts and
    /// recordings. The active sessions are printed whenever they change.
    /// </summary>
    public static class Program {
        public static void Main(String[] Args) {
            RemoteControlSessionManager manager = new RemoteControlSessionManager();
            RemoteControlSessionManager.Instance = manager;
            manager.ActiveListChanged += (sender, e) => Console.WriteLine("Active sessions: {0}", String.Join(", ", manager.GetActiveSessions()));

            foreach (String arg in Args) {
                try {
                    RemoteControlSessionInfo session = manager.CreateOrFind(new Uri(arg));
                    Console.WriteLine("Session: {0}, view only: {1}", session, session.ViewOnly);
                }
                catch (WebConsoleURLException e) {
                    Console.WriteLine(e.Message);
                }
            }

            Console.WriteLine("Recent hosts: {0}", String.Join(", ", manager.GetRecentRemoteControlSessions()));
            Console.WriteLine("Recordings: {0}", String.Join(", ", manager.GetRecordingSessions()));
            Console.WriteLine("Press Enter to exit.");
            Console.ReadLine();
        }
    }
}
