/*
 * Keeps a registry of chat clients and pushes chat text and events to them over GenuineChannels
 * remoting. AttachClient and DetachClient keep each client in three parallel static lists
 * (nickname, receiver address, object URI key) and in a static Hashtable from that key to the
 * receiver. They also add a receiver proxy to, or remove one from, the broadcast Dispatcher.
 * SendMessage broadcasts text through the Dispatcher. The SendEventToClient overloads walk the
 * lists, look up each client's receiver in the Hashtable and call it directly. Every change to the
 * lists or the table happens under a lock on the Hashtable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Remoting;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.Logbook;
using Belikov.GenuineChannels.Receivers;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.BroadcastEngine;
using System.Runtime.Remoting.Messaging;
using EVVETIA.GEN.Tools;

namespace EVVETIA.GEN.GCPublisherSubscriberManager
{
    public class ChatRoom : MarshalByRefObject, IChatRoom
    {
        /// <summary>
        /// A broadcast dispatcher for this instance. Every receiver added to it gets each call made
        /// on its TransparentProxy, as SendMessage does. Unlike the lists and the table, it is not
        /// static.
        /// </summary>
        private Dispatcher _dispatcher = new Dispatcher(typeof(IMessageReceiver));

        #region -= private/public static Members =-

        /// <summary>
        /// Maps the object URI of each client's own receiver, as returned by
        /// RemotingServices.GetObjectUri, to that receiver. It is also the lock object that guards
        /// the parallel lists below.
        /// </summary>
        static Hashtable _clients = new Hashtable();

        public static ulong SentMessageCount = 0;
        public static ulong ReceivedMessageCount = 0;

        /// <summary>
        /// Parallel lists: index i in ALNickName, ALReceiverURI and ALStrKey always describes the
        /// same client, so every insert or removal must touch all three at the same index.
        /// </summary>
        private static ArrayList ALNickName = new ArrayList();
        private static ArrayList ALReceiverURI = new ArrayList();
        private static ArrayList ALStrKey = new ArrayList();

        private static int DebuggingLevel = 0;

        public delegate object ReceiveMessageEventHandler(string message);
        public delegate object ReceiveMessageDataEventHandler(byte[] message);

        /// <summary>
        /// Static, yet reassigned by each ChatRoom constructor, so every instance writes to the log
        /// of the most recently built room.
        /// </summary>
        private static LogMessages m_EventLog = null;

        #endregion

        public ChatRoom()
        {
            // With CallIsAsync set, broadcasts return without waiting for clients, and the outcome
            // arrives later at BroadcastCallFinishedHandler.
            _dispatcher.BroadcastCallFinishedHandler += new BroadcastCallFinishedHandler(BroadcastCallFinishedHandler);
            _dispatcher.CallIsAsync = true;

            m_EventLog = new LogMessages("Chat Room");
        }

        private void LogActivityMessage(string msg)
        {
        }

        public void AttachClient(IMessageReceiver clientMessageReceiver, string nickname)
        {
            // Stores the nickname in the caller's session so that SendMessage can prefix later
            // messages sent over the same connection.
            GenuineUtility.CurrentSession["Nickname"] = nickname;
            // The proxy added to the Dispatcher is not the passed receiver. It is a fresh proxy
            // for the caller's remote URI with /MessageReceiver.rem appended.
            string iMessageReceiverAddr = GenuineUtility.FetchCurrentRemoteUri() + "/MessageReceiver.rem";

            IMessageReceiver iMessageReceiver =
                (IMessageReceiver)Activator.GetObject(
                typeof(IMessageReceiver), iMessageReceiverAddr);

            _dispatcher.Add((MarshalByRefObject)iMessageReceiver);

            lock (_clients)
            {
                bool isNewClient = true;
                // A nickname already present, matched exactly and case-sensitively, is treated as
                // a reconnect. Its address and key are overwritten in place instead of appended,
                // so AttachClient gives each nickname at most one index.
                for (int i = 0; i < ALNickName.Count; i++)
                {
                    if (ALNickName[i].ToString() == nickname)
                    {
                        isNewClient = false;
                        ALReceiverURI[i] = iMessageReceiverAddr;

                        ALStrKey[i] = RemotingServices.GetObjectUri((MarshalByRefObject)clientMessageReceiver);
                        break;
                    }
                }

                if (isNewClient)
                {
                    ALNickName.Add(nickname);
                    ALReceiverURI.Add(iMessageReceiverAddr);
                    ALStrKey.Add(RemotingServices.GetObjectUri((MarshalByRefObject)clientMessageReceiver));
                }

                // Indexer assignment adds or replaces, so attaching the same receiver twice keeps
                // one table entry. After a reconnect with a new receiver, the old key's entry is
                // not removed here.
                _clients[RemotingServices.GetObjectUri((MarshalByRefObject)clientMessageReceiver)] = clientMessageReceiver;
            }
        }

        public void DetachClient(IMessageReceiver clientMessageReceiver, string nickname)
        {
            // Rebuilds the same address AttachClient used, so the Dispatcher is asked to remove a
            // proxy for the same endpoint.
            string iMessageReceiverAddr = GenuineUtility.FetchCurrentRemoteUri() + "/MessageReceiver.rem";

            IMessageReceiver iMessageReceiver =
                (IMessageReceiver)Activator.GetObject(
                typeof(IMessageReceiver), iMessageReceiverAddr);

            _dispatcher.Remove((MarshalByRefObject)iMessageReceiver);

            lock (_clients)
            {
                // Only the first index whose nickname matches exactly is removed. An unknown
                // nickname leaves the lists unchanged, and the table removal below still runs.
                for (int i = 0; i < ALNickName.Count; i++)
                {
                    if (ALNickName[i].ToString() == nickname)
                    {
                        ALReceiverURI.RemoveAt(i);
                        ALStrKey.RemoveAt(i);
                        ALNickName.RemoveAt(i);
                        break;
                    }
                }

                _clients.Remove(RemotingServices.GetObjectUri((MarshalByRefObject)clientMessageReceiver));
            }
        }

        public void SendMessage(string message)
        {
            // With nickname "Ann" and message "hi" the broadcast text is "Ann: hi". If the session
            // holds no nickname, the cast yields null and the text becomes ": hi".
            string nickname = GenuineUtility.CurrentSession["Nickname"] as string;
            ((IMessageReceiver)_dispatcher.TransparentProxy).FireEventToClient(nickname + ": " + message);
        }

        /// <summary>
        /// The dispatcher calls this after each asynchronous broadcast. The collected per-receiver
        /// results are not inspected.
        /// </summary>
        public void BroadcastCallFinishedHandler(Dispatcher dispatcher, IMessage message, ResultCollector resultCollector)
        {
        }

        public void SetDebuggingLevel(int Val)
        {
            DebuggingLevel = Val;

        }
        /// <summary>
        /// Delivers an event ID to each listed client in turn, calling the receiver directly
        /// instead of through the Dispatcher. The int is boxed into FireEventToClient's object
        /// parameter.
        /// </summary>
        public void SendEventToClient(int EventID)
        {
            try
            {
                lock (_clients)
                {
                    for (int i = 0; i < ALNickName.Count; i++)
                    {

                        // The list key is compared as a string against every table key, so a list
                        // entry with no matching table entry is passed over without a call.
                        string clients = ALStrKey[i].ToString();

                        foreach (DictionaryEntry de in _clients)
                        {



                            string cl = de.Key.ToString();
                            if (cl == clients)
                            {
                                IMessageReceiver clientMessageReceiver = (IMessageReceiver)de.Value;
                                try
                                {
                                    clientMessageReceiver.FireEventToClient(EventID);
                                    // Stops scanning the table once this client has received the
                                    // event.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // A failed call drops the client from the three lists but not
                                    // from the table. Stepping i back keeps the next client from
                                    // being skipped: with three clients and index 1 failing, the
                                    // old index 2 moves to 1, i becomes 0, and the loop's
                                    // increment revisits 1.
                                    ALReceiverURI.RemoveAt(i);
                                    ALStrKey.RemoveAt(i);
                                    ALNickName.RemoveAt(i);
                                    i--;

                                    m_EventLog.LogError("SendEventToClient failed: ", ex);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // An error outside a single delivery ends the whole pass, and clients not yet
                // reached get nothing.
                m_EventLog.LogError("SendEventToClient failed: ", e);
            }
        }


        #region -= Publisher obieqtis gaGzavna =-

        /// <summary>
        /// Targets only clients whose nickname equals ClientComputerName after ToUpper on both.
        /// AttachClient matches case-sensitively, so names that differ only in case are separate
        /// entries, and each of them receives the event.
        /// </summary>
        public void SendEventToClient(int EventID, string ClientComputerName)
        {
            try
            {
                lock (_clients)
                {
                    for (int i = 0; i < ALNickName.Count; i++)
                    {
                        if (ALNickName[i].ToString().ToUpper() != ClientComputerName.ToUpper())
                        {
                            continue;
                        }
                        string clients = ALStrKey[i].ToString();

                        foreach (DictionaryEntry de in _clients)
                        {
                            string cl = de.Key.ToString();
                            if (cl == clients)
                            {
                                IMessageReceiver clientMessageReceiver = (IMessageReceiver)de.Value;


                                // Unlike the other overloads, there is no catch per client here. A
                                // failure leaves the loop, is logged by the outer catch, and the
                                // client stays listed.
                                clientMessageReceiver.FireEventToClient(EventID);
                                break;
                            }
                        
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_EventLog.LogError("SendEventToClient failed: ", e);
            }
        }
        #endregion

        /// <summary>
        /// Runs the same pass as the int overload but forwards any object, which the channel must
        /// be able to send to the client.
        /// </summary>
        public void SendEventToClient(object obj)
        {
            
            try
            {
                lock (_clients)
                {
                    for (int i = 0; i < ALNickName.Count; i++)
                    {

                        string clients = ALStrKey[i].ToString();

                        foreach (DictionaryEntry de in _clients)
                        {
                            string cl = de.Key.ToString();
                            if (cl == clients)
                            {
                                IMessageReceiver clientMessageReceiver = (IMessageReceiver)de.Value;
                                try
                                {
                                    clientMessageReceiver.FireEventToClient(obj);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // As in the int overload, a failing client is dropped from the
                                    // lists and i is stepped back so the next client is not
                                    // skipped.
                                    ALReceiverURI.RemoveAt(i);
                                    ALStrKey.RemoveAt(i);
                                    ALNickName.RemoveAt(i);
                                    i--;

                                    m_EventLog.LogError("SendEventToClient failed: ", ex);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_EventLog.LogError("SendEventToClient failed: ", e);
            }
        }
    }
}
