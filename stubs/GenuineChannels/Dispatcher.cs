// Stands in for the Genuine Channels broadcast engine: a call made on TransparentProxy is made on
// every receiver added, and the results are handed to BroadcastCallFinishedHandler when all are done.
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;

namespace Belikov.GenuineChannels.BroadcastEngine
{
    public delegate void BroadcastCallFinishedHandler(Dispatcher dispatcher, IMessage message, ResultCollector resultCollector);

    public class ResultCollector
    {
        public readonly object[] Receivers;

        // A receiver's return value, or the exception that its call threw.
        public readonly object[] Results;

        public ResultCollector(object[] receivers)
        {
            Receivers = receivers;
            Results = new object[receivers.Length];
        }
    }

    public class Dispatcher
    {
        public BroadcastCallFinishedHandler BroadcastCallFinishedHandler;
        public bool CallIsAsync;
        public readonly object TransparentProxy;

        private ArrayList _receivers = new ArrayList();

        public Dispatcher(Type interfaceToSupport)
        {
            TransparentProxy = new BroadcastProxy(this, interfaceToSupport).GetTransparentProxy();
        }

        // Receivers are compared by reference: Equals on a remote receiver would be a remote call.
        public void Add(MarshalByRefObject receiver)
        {
            lock (_receivers)
            {
                if (IndexOf(receiver) < 0)
                {
                    _receivers.Add(receiver);
                }
            }
        }

        public void Remove(MarshalByRefObject receiver)
        {
            lock (_receivers)
            {
                int index = IndexOf(receiver);
                if (index >= 0)
                {
                    _receivers.RemoveAt(index);
                }
            }
        }

        private int IndexOf(MarshalByRefObject receiver)
        {
            for (int i = 0; i < _receivers.Count; i++)
            {
                if (ReferenceEquals(_receivers[i], receiver))
                {
                    return i;
                }
            }
            return -1;
        }

        private void Broadcast(IMethodCallMessage call)
        {
            object[] receivers;
            lock (_receivers)
            {
                receivers = _receivers.ToArray();
            }

            ResultCollector collector = new ResultCollector(receivers);
            // One more than the receivers, so that the handler runs once all calls are started and done.
            int pending = receivers.Length + 1;
            WaitCallback finish = delegate
            {
                if (Interlocked.Decrement(ref pending) == 0 && BroadcastCallFinishedHandler != null)
                {
                    BroadcastCallFinishedHandler(this, call, collector);
                }
            };
            WaitCallback invoke = delegate (object index)
            {
                int i = (int)index;
                try
                {
                    collector.Results[i] = call.MethodBase.Invoke(receivers[i], call.Args);
                }
                catch (TargetInvocationException ex)
                {
                    collector.Results[i] = ex.InnerException;
                }
                finish(null);
            };

            for (int i = 0; i < receivers.Length; i++)
            {
                if (CallIsAsync)
                {
                    ThreadPool.QueueUserWorkItem(invoke, i);
                }
                else
                {
                    invoke(i);
                }
            }
            finish(null);
        }

        private class BroadcastProxy : RealProxy
        {
            private Dispatcher m_Dispatcher;

            public BroadcastProxy(Dispatcher dispatcher, Type interfaceToSupport)
                : base(interfaceToSupport)
            {
                m_Dispatcher = dispatcher;
            }

            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage call = (IMethodCallMessage)message;
                m_Dispatcher.Broadcast(call);
                Type returnType = ((MethodInfo)call.MethodBase).ReturnType;
                object result = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
