/*
 * Starts the broker's server and automatic sender threads, runs until one line is read from
 * standard input, then stops both in the same order.
 */
using System;

namespace EVVETIA.GEN.GCPublisherSubscriberManager
{
    public class Program
    {
        public static void Main()
        {
            ChatServer server = new ChatServer();
            server.StartServerThread();
            server.StartAutomaticSenderThread();

            Console.WriteLine("The broker runs. Press Enter to stop it.");
            Console.ReadLine();

            server.StopServerThread();
            server.StopAutomaticSenderThread();
        }
    }
}
