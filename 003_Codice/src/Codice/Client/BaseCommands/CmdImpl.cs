/*
 * Gives command implementations protected helpers that forward messages, errors, objects and
 * exceptions to an optional ICmdNotifier.
 */
using System;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public class CmdImpl
    {
        /// <summary>
        /// May be null; every helper checks it before use.
        /// </summary>
        protected ICmdNotifier mCmdNotifier = null;

        public CmdImpl(ICmdNotifier notifier)
        {
            mCmdNotifier = notifier;
        }

        protected void NotifyMessage(string msg)
        {
            if (mCmdNotifier == null)
                return;
            mCmdNotifier.NotifyMessage(msg);
        }

        protected void NotifyRawMessage(
            string msg, params object[] rawFields)
        {
            if (mCmdNotifier == null)
                return;
            mCmdNotifier.NotifyRawMessage(msg, rawFields);
        }

        protected void DisplayObject(object obj)
        {
            if (mCmdNotifier == null)
                return;
            mCmdNotifier.DisplayObject(obj);
        }

        /// <summary>
        /// The other helpers do nothing when no notifier was given, but this one rethrows the
        /// exception. Without a notifier, failures reach the caller instead of being dropped.
        /// </summary>
        protected void NotifyException(Exception ex, object obj)
        {
            if (mCmdNotifier == null)
            {
                throw ex;
            }
            mCmdNotifier.NotifyException(ex, obj);
        }

        protected void NotifyError(string msg)
        {
            if (mCmdNotifier == null)
                return;
            mCmdNotifier.NotifyError(msg);
        }

        protected void NotifyRawError(string msg, params object[] rawFields)
        {
            if (mCmdNotifier == null)
                return;
            mCmdNotifier.NotifyRawError(msg, rawFields);
        }
    }
}
