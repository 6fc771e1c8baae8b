// Stands in for the Genuine Channels sinks: the client side sends its channel's own listening address
// with each request, and the server side makes it the current caller's for the call being served.
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.GenuineTcp;

namespace Belikov.GenuineChannels.DotNetRemotingLayer
{
    public class CallerAddressClientSink : IClientChannelSinkProvider, IClientChannelSink
    {
        public const string HeaderName = "GenuineCallerUri";

        internal GenuineTcpChannel Channel;
        private IClientChannelSink m_Next;

        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink NextChannelSink
        {
            get { return m_Next; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            return new CallerAddressClientSink { Channel = Channel, m_Next = Next.CreateSink(channel, url, remoteChannelData) };
        }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            requestHeaders[HeaderName] = Channel.OwnAddress;
            m_Next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            headers[HeaderName] = Channel.OwnAddress;
            m_Next.AsyncProcessRequest(sinkStack, msg, headers, stream);
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
        {
            sinkStack.AsyncProcessResponse(headers, stream);
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}

namespace Belikov.GenuineChannels.Receivers
{
    public class CallerAddressServerSink : IServerChannelSinkProvider, IServerChannelSink
    {
        private IServerChannelSink m_Next;

        public IServerChannelSinkProvider Next { get; set; }

        public IServerChannelSink NextChannelSink
        {
            get { return m_Next; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            return new CallerAddressServerSink { m_Next = Next.CreateSink(channel) };
        }

        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            GenuineUtility.CurrentRemoteUri = (string)requestHeaders[CallerAddressClientSink.HeaderName];
            return m_Next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            sinkStack.AsyncProcessResponse(msg, headers, stream);
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}
