/*
 * End-to-end tests of the broker executable. A fixture shared by every test starts the broker
 * under mono and registers a TCP channel in the test process. It also gets a proxy to the server
 * on port 8737. Each test enters receivers into the room under nicknames, sends through the
 * returned room and checks what reaches each receiver. The broker's standard error is collected so
 * that logged failures can be asserted. Disposing the fixture stops the broker by writing a line
 * to its input.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Belikov.GenuineChannels.GenuineTcp;
using EVVETIA.GEN.Tools;
using Xunit;

namespace EVVETIA.GEN.GCPublisherSubscriberManager.Tests
{
    /// <summary>
    /// Records each delivered object before deciding whether to throw, so a failing receiver still
    /// shows which calls reached it.
    /// </summary>
    public class Receiver : MarshalByRefObject, IMessageReceiver
    {
        public readonly BlockingCollection<object> Events = new BlockingCollection<object>();
        /// <summary>
        /// When true, every FireEventToClient call throws after recording its object.
        /// </summary>
        public bool Fails;

        public eSymelorLanguages GetClientLanguageId()
        {
            return default(eSymelorLanguages);
        }

        public bool FireEventToClient(object obj)
        {
            Events.Add(obj);
            if (Fails)
            {
                throw new InvalidOperationException("receiver fails on " + obj);
            }
            return true;
        }
    }

    // The broker started as users start it, and one subscriber channel in this process, for the whole run.
    public class BrokerFixture : IDisposable
    {
        public readonly Process Broker;
        public readonly IChatServer Server;
        public readonly Receiver Published = new Receiver();
        /// <summary>
        /// Appended on the thread that reads the broker's standard error, so a test polls it until
        /// the expected line appears.
        /// </summary>
        public string Errors = "";

        public BrokerFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ATLASGCEMSBROKER.exe");
            // Standard input is redirected so that Dispose can send the line the broker waits for
            // before stopping.
            Broker = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            Broker.ErrorDataReceived += (sender, e) => Errors += e.Data + "\n";
            // Starts the asynchronous reading of standard error; ErrorDataReceived fires only
            // after this call.
            Broker.BeginErrorReadLine();

            // Port 0 lets the channel take any free port. The Full filter level lets incoming
            // calls carry types that the default Low level rejects.
            ChannelServices.RegisterChannel(new GenuineTcpChannel(new Hashtable { { "port", 0 }, { "machineName", "localhost" } }, null,
                new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full }), false);
            // Publishes this receiver under a fixed object URI on the test channel.
            RemotingServices.Marshal(Published, "MessageReceiver.rem");
            // GetObject only builds a proxy without contacting the broker, hence the port polling
            // below.
            Server = (IChatServer)Activator.GetObject(typeof(IChatServer), "tcp://localhost:8737/ChatServer.rem");

            // Polls every 100 ms. The filter catches failures only while tries is below 100, so
            // the 101st failure escapes after about ten seconds.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("localhost", 8737).Close();
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // This empty line is the Enter that the broker's ReadLine waits for before it stops
            // its threads.
            Broker.StandardInput.WriteLine();
            // The broker gets up to ten seconds. It is killed before the assertion, so a failed
            // assertion leaves no process running.
            bool exited = Broker.WaitForExit(10000);
            if (!exited)
            {
                Broker.Kill();
            }
            Assert.True(exited, "the broker did not stop on Enter");

        }
    }

    /// <summary>
    /// Every test class in this collection shares one BrokerFixture, and their tests do not run in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Broker")]
    public class BrokerCollection : ICollectionFixture<BrokerFixture>
    {
    }

    [Collection("Broker")]
    public class BrokerTests
    {
        private BrokerFixture m_Broker;

        public BrokerTests(BrokerFixture broker)
        {
            m_Broker = broker;
        }

        /// <summary>
        /// Waits up to three seconds for the next delivered object and gives null on timeout, which
        /// is how a test shows that nothing arrived.
        /// </summary>
        private static object Next(Receiver receiver)
        {
            object e;
            return receiver.Events.TryTake(out e, 3000) ? e : null;
        }

        /// <summary>
        /// Alpha enters first and beta's room is returned, so sending through it also reaches the
        /// sender's own receiver.
        /// </summary>
        private IChatRoom EnterAsAlphaAndBeta(Receiver alpha, Receiver beta)
        {
            m_Broker.Server.EnterChatRoom(alpha, "alpha");
            return m_Broker.Server.EnterChatRoom(beta, "beta");
        }

        [Fact]
        public void EventIdReachesEverySubscriber()
        {
            Receiver alpha = new Receiver(), beta = new Receiver();
            IChatRoom room = EnterAsAlphaAndBeta(alpha, beta);

            room.SendEventToClient(5);

            // The collections are read straight after the call, so delivery is expected to be done
            // when SendEventToClient returns.
            Assert.Equal(new object[] { 5 }, alpha.Events.ToArray());
            Assert.Equal(new object[] { 5 }, beta.Events.ToArray());
        }

        [Fact]
        public void SendMessageReachesSubscribersAsNicknameAndText()
        {
            IChatRoom room = m_Broker.Server.EnterChatRoom(m_Broker.Published, "alpha");

            room.SendMessage("hello");
            // A text message arrives as the sender's nickname, a colon and a space, then the text.
            Assert.Equal("alpha: hello", Next(m_Broker.Published));

            m_Broker.Server.ExitChatRoom(m_Broker.Published, "alpha");
            room.SendMessage("again");
            // After the exit, the full three-second wait ends with null.
            Assert.Null(Next(m_Broker.Published));
        }

        [Fact]
        public void ExitedSubscriberGetsNothingMore()
        {
            Receiver alpha = new Receiver(), beta = new Receiver();
            IChatRoom room = EnterAsAlphaAndBeta(alpha, beta);

            m_Broker.Server.ExitChatRoom(beta, "beta");
            room.SendEventToClient(5);

            Assert.Equal(new object[] { 5 }, alpha.Events.ToArray());
            Assert.Empty(beta.Events);
        }

        [Fact]
        public void EventIdReachesOnlyTheNamedSubscriberWhateverTheCase()
        {
            Receiver alpha = new Receiver(), beta = new Receiver();
            IChatRoom room = EnterAsAlphaAndBeta(alpha, beta);

            // "ALPHA" selects the receiver entered as "alpha", so the name is matched without
            // regard to case.
            room.SendEventToClient(7, "ALPHA");

            Assert.Equal(new object[] { 7 }, alpha.Events.ToArray());
            Assert.Empty(beta.Events);
        }

        [Fact]
        public void ObjectReachesEverySubscriber()
        {
            Receiver alpha = new Receiver(), beta = new Receiver();
            IChatRoom room = EnterAsAlphaAndBeta(alpha, beta);

            room.SendEventToClient("report");

            Assert.Equal(new object[] { "report" }, alpha.Events.ToArray());
            Assert.Equal(new object[] { "report" }, beta.Events.ToArray());
        }

        [Fact]
        public void EnteringAgainReplacesTheReceiver()
        {
            Receiver old = new Receiver(), renewed = new Receiver();
            // Entering again under the same nickname leaves only the latest receiver subscribed.
            m_Broker.Server.EnterChatRoom(old, "alpha");
            IChatRoom room = m_Broker.Server.EnterChatRoom(renewed, "alpha");

            room.SendEventToClient(5);

            Assert.Empty(old.Events);
            Assert.Equal(new object[] { 5 }, renewed.Events.ToArray());
        }

        [Fact]
        public void FailingSubscriberIsDroppedAndObjectFailureLogged()
        {
            Receiver faulty = new Receiver { Fails = true }, after = new Receiver();
            IChatRoom room = m_Broker.Server.EnterChatRoom(faulty, "faulty");
            m_Broker.Server.EnterChatRoom(after, "after");

            // In the first send, faulty records 5 and throws while after gets 5. In the second,
            // faulty is no longer called and after gets its second 5.
            room.SendEventToClient(5);
            room.SendEventToClient(5);
            Assert.Equal(new object[] { 5 }, faulty.Events.ToArray());
            Assert.Equal(new object[] { 5, 5 }, after.Events.ToArray());

            // Re-entering subscribes faulty again. The object send's failure is logged as
            // "SendEventToClient failed: " and the exception message, polled for up to five
            // seconds.
            room = m_Broker.Server.EnterChatRoom(faulty, "faulty");
            room.SendEventToClient("report");
            for (int tries = 0; tries < 50 && !m_Broker.Errors.Contains("SendEventToClient failed: receiver fails on report"); tries++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("SendEventToClient failed: receiver fails on report", m_Broker.Errors);
        }
    }
}
