/*
 * Remote contract that clients use to join or leave the shared chat room, passing their own
 * receiver and nickname; both calls return the room.
 */
using System.Security;
using System.Security.Permissions;
using Belikov.GenuineChannels.Connection;
using Belikov.GenuineChannels.Logbook;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.DotNetRemotingLayer;
namespace EVVETIA.GEN.GCPublisherSubscriberManager
{
    public interface IChatServer
    {
        IChatRoom EnterChatRoom(IMessageReceiver iMessageReceiver, string nickname);

        IChatRoom ExitChatRoom(IMessageReceiver iMessageReceiver, string nickname);

    }
}
