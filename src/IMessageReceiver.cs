/*
 * Callback contract each chat client exposes, letting the server ask for the client's language and
 * push objects such as chat text or event IDs.
 */
using System.Security;
using System.Security.Permissions;
using Belikov.GenuineChannels.Connection;
using Belikov.GenuineChannels.Logbook;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using EVVETIA.GEN.Tools;
namespace EVVETIA.GEN.GCPublisherSubscriberManager
{
    public interface IMessageReceiver
    {
        eSymelorLanguages GetClientLanguageId();

        bool FireEventToClient(object obj);
    }
}
