/*
 * Collects replication feedback for later polling instead of printing it: the last
 * ReplicationStatus given to DisplayObject and the last message of any kind are kept, each new one
 * overwriting the previous.
 */
using System;
using System.Text;

using Codice.CM.Common.Replication;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public class ReplicationNotifier : ICmdNotifier
    {
        public ReplicationNotifier() { }

        public void SetEncoding(Encoding encoding) { }

        public void NotifyMessageWrite(string msg) { }

        public void NotifyException(Exception ex, object obj) { }

        public void DisplayObject(object obj)
        {
            // Objects other than ReplicationStatus are ignored and leave the stored status
            // unchanged.
            if (!(obj is ReplicationStatus))
                return;

            mStatus = (ReplicationStatus)obj;
        }

        public void NotifyMessage(string msg)
        {
            mNotificationMessage = msg;
        }

        public void NotifyRawMessage(string msg, params object[] rawFields)
        {
            NotifyMessage(msg);
        }

        /// <summary>
        /// Errors share the single message slot, so a later message replaces an error.
        /// </summary>
        public void NotifyError(string msg)
        {
            NotifyMessage(msg);
        }

        public void NotifyRawError(string msg, params object[] rawFields)
        {
            NotifyMessage(msg);
        }

        public ReplicationStatus GetReplicationStatus()
        {
            return mStatus;
        }

        public string GetNotificationMessage()
        {
            return mNotificationMessage;
        }

        ReplicationStatus mStatus;
        string mNotificationMessage;
    }
}
