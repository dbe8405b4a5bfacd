/*
 * Routes a service transaction to the handler registered for the type named in its first message's
 * type URL. AddHandler keys handlers by typeof(T).ToString(), so adding a type twice throws;
 * Dispatch looks up the name after the URL prefix and throws when nothing matches.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;

namespace VcsTray.Vfs.AlnoVex
{
    class HandlerRouter
    {
        public void AddHandler<T>(HandlerDelegate handler) where T : IMessage, new()
        {
            m_Handlers.Add(typeof(T).ToString(), handler);
        }

        public void Dispatch(ServiceTransaction tx)
        {
            string typeName = Any.GetTypeName(tx.FirstMessage.TypeUrl);
            if (m_Handlers.TryGetValue(typeName, out var method))
            {
                method.Invoke(tx);
            }
            else
                throw new Exception("Could not create transaction for message type: " + typeName);
        }

        public delegate void HandlerDelegate(ServiceTransaction serviceTx);

        Dictionary<string, HandlerDelegate> m_Handlers = new Dictionary<string, HandlerDelegate>();
    }
}
