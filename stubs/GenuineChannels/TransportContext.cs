// Stands in for the Genuine Channels transport context, parameters and key providers: they keep what is
// set on the channel; nothing here establishes a security session or encrypts the traffic.
using System.Collections;

namespace Belikov.GenuineChannels.TransportContext
{
    public interface ITransportContextProvider
    {
        ITransportContext ITransportContext { get; }
    }

    public interface ITransportContext
    {
        KeyStore IKeyStore { get; }

        Hashtable IParameterProvider { get; }
    }

    public class KeyStore : Hashtable
    {
        public void SetKey(string name, object keyProvider)
        {
            this[name] = keyProvider;
        }
    }
}

namespace Belikov.GenuineChannels.Parameters
{
    public enum GenuineParameter
    {
        SecuritySessionForPersistentConnections,
    }
}

namespace Belikov.GenuineChannels.Security
{
    public class KeyProvider_SelfEstablishingSymmetric
    {
    }
}
