// Stands in for the Genuine Channels TCP channel: the transport is the framework's TcpChannel, with one
// sink pair that tells the server each caller's own listening address. Security settings are kept, not applied.
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.Receivers;
using Belikov.GenuineChannels.TransportContext;

namespace Belikov.GenuineChannels.GenuineTcp
{
    public class GenuineTcpChannel : TcpChannel, ITransportContextProvider, ITransportContext
    {
        public GenuineTcpChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider)
            : this(properties, clientSinkProvider, serverSinkProvider, new CallerAddressClientSink())
        {
        }

        private GenuineTcpChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider, CallerAddressClientSink addressSink)
            : base(properties, Append(clientSinkProvider ?? new BinaryClientFormatterSinkProvider(), addressSink),
                  new CallerAddressServerSink { Next = serverSinkProvider ?? new BinaryServerFormatterSinkProvider() })
        {
            addressSink.Channel = this;
        }

        public ITransportContext ITransportContext
        {
            get { return this; }
        }

        public KeyStore IKeyStore { get; } = new KeyStore();

        public Hashtable IParameterProvider { get; } = new Hashtable();

        internal string OwnAddress
        {
            get
            {
                ChannelDataStore data = ChannelData as ChannelDataStore;
                return data == null ? null : data.ChannelUris[0];
            }
        }

        private static IClientChannelSinkProvider Append(IClientChannelSinkProvider chain, IClientChannelSinkProvider last)
        {
            IClientChannelSinkProvider provider = chain;
            while (provider.Next != null)
            {
                provider = provider.Next;
            }
            provider.Next = last;
            return chain;
        }
    }
}
