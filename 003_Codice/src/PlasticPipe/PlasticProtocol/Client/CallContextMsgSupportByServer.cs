/*
 * Remembers, for each server, which version of the call-context message it supports and which
 * version of each change-in-call-context message type it supports, so the client transport can
 * look a version up before sending. Entries are keyed by host and port, so separate PlasticServer
 * objects that point at the same endpoint share them. Every get and set runs under one lock
 * because the two plain dictionaries give no synchronization of their own.
 */
using System.Collections.Generic;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client
{
    public class CallContextMsgSupportByServer : ClientTransport.ICallCtxMsgVersionSupportedByServer
    {
        public CallContextMsgSupportByServer()
        {
        }

        bool ClientTransport.ICallCtxMsgVersionSupportedByServer.GetChgMsgSupportedVersion(
            PlasticServer server, ChangeInCallContext msgType, out byte version)
        {
            lock (mLock)
            {
                // The out value must be set before either early return; a miss in either
                // dictionary leaves it at 0 and returns false.
                version = 0;

                Dictionary<ChangeInCallContext, byte> msgVersions;
                if (!mChangeMsgSupportedVersions.TryGetValue(GetKey(server), out msgVersions))
                    return false;

                if (!msgVersions.TryGetValue(msgType, out version))
                    return false;

                return true;
            }
        }

        void ClientTransport.ICallCtxMsgVersionSupportedByServer.SetChgMsgSupportedVersion(
            PlasticServer server, ChangeInCallContext msgType, byte version)
        {
            lock (mLock)
            {
                Dictionary<ChangeInCallContext, byte> msgVersions;
                // The per-server table is created on the first set for that server, and a later
                // set for the same message type overwrites the earlier version.
                if (!mChangeMsgSupportedVersions.TryGetValue(GetKey(server), out msgVersions))
                {
                    msgVersions = new Dictionary<ChangeInCallContext, byte>();
                    mChangeMsgSupportedVersions.Add(GetKey(server), msgVersions);
                }

                msgVersions[msgType] = version;
            }
        }

        bool ClientTransport.ICallCtxMsgVersionSupportedByServer.GetCallContextMsgSupportedVersion(
            PlasticServer server, out byte version)
        {
            lock (mLock)
            {
                if (mCallContextSupportedVersions.TryGetValue(GetKey(server), out version))
                    return true;

                version = 0;
                return false;
            }
        }

        void ClientTransport.ICallCtxMsgVersionSupportedByServer.SetCallContextMsgSupportedVersion(
            PlasticServer server, byte version)
        {
            lock (mLock)
            {
                // Indexer assignment adds or replaces, so the last version set for a server wins.
                mCallContextSupportedVersions[GetKey(server)] = version;
            }
        }

        /// <summary>
        /// Host, a colon, then port; for example host "build" and port 8087 give "build:8087".
        /// </summary>
        static string GetKey(PlasticServer server)
        {
            return server.Host + ":" + server.Port;
        }

        Dictionary<string, Dictionary<ChangeInCallContext, byte>> mChangeMsgSupportedVersions = new Dictionary<string, Dictionary<ChangeInCallContext, byte>>();
        Dictionary<string, byte> mCallContextSupportedVersions = new Dictionary<string, byte>();
        object mLock = new object();
    }
}
