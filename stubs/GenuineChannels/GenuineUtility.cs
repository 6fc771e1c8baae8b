// Stands in for the Genuine Channels utilities, global events and per-connection sessions:
// a session is a dictionary kept for each caller's own address.
using System;
using System.Collections;
using Belikov.GenuineChannels.Connection;
using Belikov.GenuineChannels.Logbook;

namespace Belikov.GenuineChannels
{
    public static class GenuineUtility
    {
        [ThreadStatic]
        internal static string CurrentRemoteUri;

        public static Hashtable CurrentSession
        {
            get { return SessionStore.Get(CurrentRemoteUri); }
        }

        public static string FetchCurrentRemoteUri()
        {
            return CurrentRemoteUri;
        }
    }

    public delegate void GenuineChannelsGlobalEventHandler(object sender, GenuineEventArgs e);

    public static class GenuineGlobalEventProvider
    {
        /// <summary>
        /// Nothing in this stub raises the event, whereas Genuine Channels raises it for connection
        /// and channel events such as a connection being closed.
        /// </summary>
        public static event GenuineChannelsGlobalEventHandler GenuineChannelsGlobalEvent;
    }
}

namespace Belikov.GenuineChannels.Logbook
{
    public class GenuineEventArgs : EventArgs
    {
    }
}

namespace Belikov.GenuineChannels.Connection
{
    public static class SessionStore
    {
        private static Hashtable s_Sessions = new Hashtable();

        public static Hashtable Get(string remoteUri)
        {
            lock (s_Sessions)
            {
                Hashtable session = (Hashtable)s_Sessions[remoteUri];
                if (session == null)
                {
                    session = new Hashtable();
                    s_Sessions[remoteUri] = session;
                }
                return session;
            }
        }
    }
}
