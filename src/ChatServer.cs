/*
 * Hosts the remoting entry point that clients call to join or leave the chat. StartServerThread
 * runs InitializeServer on a new thread. InitializeServer configures remoting from a config file
 * next to the executable, sets up a symmetric security session on the gtcp channel and publishes a
 * new ChatServer at ChatServer.rem. Every instance forwards EnterChatRoom and ExitChatRoom to one
 * static ChatRoom, so all clients share a single room.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.Parameters;
using Belikov.GenuineChannels.Logbook;
using Belikov.GenuineChannels.Receivers;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels.TransportContext;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.Connection;
namespace EVVETIA.GEN.GCPublisherSubscriberManager
{
    public class ChatServer : MarshalByRefObject, IChatServer
    {
        /// <summary>
        /// Shared by every ChatServer instance, so clients attaching through any of them join this
        /// same room.
        /// </summary>
        public static ChatRoom GlobalRoom = new ChatRoom();

        #region -= private/public members =-
        Thread ServerThreadID;
        Thread AutomaticSenderThreadID;
        #endregion


        public void ClearActivityLog()
        {
        }

        public static void LogActivityMessage(string msg)
        {
        }

        public void ServerThread()
        {
            InitializeServer();
        }

        public void AutomaticSenderThread()
        {
            // Loops forever, doing nothing but sleeping 10 ms at a time, and ends only when
            // StopAutomaticSenderThread aborts it.
            while (true)
            {
                System.Threading.Thread.Sleep(10);
            }
        }

        public void StartAutomaticSenderThread()
        {
            AutomaticSenderThreadID = new Thread(new ThreadStart(AutomaticSenderThread));
            AutomaticSenderThreadID.Start();
        }

        public void StopAutomaticSenderThread()
        {
            // Does nothing if StartAutomaticSenderThread was never called.
            if (AutomaticSenderThreadID != null)
            {
                AutomaticSenderThreadID.Abort();
            }
        }

        public void StartServerThread()
        {
            // Each call starts a new thread and overwrites ServerThreadID, so StopServerThread can
            // only abort the latest one.
            ServerThreadID = new Thread(new ThreadStart(ServerThread));
            ServerThreadID.Start();
        }

        public void StopServerThread()
        {
            if (ServerThreadID != null)
            {
                ServerThreadID.Abort();
            }
        }

        public void InitializeServer()
        {
            try
            {
                GenuineGlobalEventProvider.GenuineChannelsGlobalEvent +=
                    new GenuineChannelsGlobalEventHandler(GenuineChannelsEventHandler);

                string myIniLocation = System.AppDomain.CurrentDomain.BaseDirectory;
                myIniLocation = Path.Combine(myIniLocation, "ATLASGCEMSBROKER.exe.config");
                // The config must register a channel named gtcp. Otherwise GetChannel below
                // returns null and reading ITransportContext throws.
                RemotingConfiguration.Configure(myIniLocation, false);

                // Get the GenuineChannel transport context provider:
                ITransportContextProvider contextProvider = 
                    (ITransportContextProvider) ChannelServices.GetChannel("gtcp");
                // Registers a self-establishing symmetric key provider under /Chat/SES, then names
                // that same key as the security session for persistent connections. Both calls
                // must use the same name.
                contextProvider.ITransportContext.IKeyStore.SetKey("/Chat/SES", 
                    new KeyProvider_SelfEstablishingSymmetric());
                contextProvider.ITransportContext.IParameterProvider[GenuineParameter.SecuritySessionForPersistentConnections] = "/Chat/SES";

                GC.Collect();
				GC.WaitForPendingFinalizers();

                // register our remote object
                ChatServer server = new ChatServer();
                // Publishes a new ChatServer rather than this instance. Clients reach that object,
                // which shares GlobalRoom with all other instances.
                RemotingServices.Marshal(server, "ChatServer.rem");
            }
            catch (Exception eX)
            {
                throw eX;
            }
        }

        public static void GenuineChannelsEventHandler(object sender, GenuineEventArgs e)
        {
        }

        public IChatRoom EnterChatRoom(IMessageReceiver iMessageReceiver, string nickname)
        {
            GlobalRoom.AttachClient(iMessageReceiver, nickname);

            // Every caller receives the same shared room object.
            return GlobalRoom;
        }

        public IChatRoom ExitChatRoom(IMessageReceiver iMessageReceiver, string nickname)
        {
            GlobalRoom.DetachClient(iMessageReceiver, nickname);

            return GlobalRoom;
        }

        public override Object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();

            if (lease.CurrentState == LeaseState.Initial)
            {
                // In .NET Remoting, a zero initial lease time means the lease never expires. The
                // published ChatServer therefore stays reachable while clients are idle.
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }

        public bool Test1()
        {
            return true;
        }
    }
}
