/*
 * Base result for workspace operations that run after-triggers. Messages from trigger exceptions
 * are appended to one text, and the failure flag, message and exception are all derived from that
 * text.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class WkTriggerResult
    {
        public List<Codice.Client.Commands.WkTree.WorkspaceTreeNode> WkNodes;

        string mAfterTriggerMsg = string.Empty;


        public void AddTriggerMsg(CmAfterTriggerException ex)
        {
            if (ex == null)
                return;

            // Each message gets a CRLF appended, so even an empty message marks the trigger as
            // failed.
            mAfterTriggerMsg += ex.Message + "\r\n";
        }

        public bool HasTriggerFailed { get { return mAfterTriggerMsg != string.Empty; } }

        public CmAfterTriggerException AfterTriggerException
        {
            get
            {
                if (mAfterTriggerMsg == string.Empty)
                    return null;

                // A new exception is built on every read.
                return new CmAfterTriggerException(
                   "TRIGGER_ERROR_MSG",
                   new object[] { mAfterTriggerMsg });
            }
        }

        public string AfterTriggerMessage { get { return mAfterTriggerMsg; } }
    }
}
