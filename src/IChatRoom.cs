/*
 * Calls made on an entered room: send a text, an event number (optionally to one named computer),
 * or an object.
 */
namespace EVVETIA.GEN.GCPublisherSubscriberManager
{
    public interface IChatRoom
    {
        void SendMessage(string message);

        void SendEventToClient(int EventID);

        void SendEventToClient(int EventID, string ClientComputerName);

        void SendEventToClient(object obj);
    }
}
