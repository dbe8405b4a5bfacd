/*
 * Holds the action that stops the server's main loop and the number of times the accept loop may
 * be relaunched, with three as the default.
 */
using System;

namespace PlasticPipe.PlasticProtocol.Server
{
    public class AcceptLoopParams
    {
        public const int DEFAULT_MAX_ACCEPT_LOOP_LAUNCH_RETRIES = 3;

        /// <summary>
        /// None does nothing when asked to stop and uses int.MaxValue as its relaunch limit.
        /// </summary>
        public static readonly AcceptLoopParams None = new AcceptLoopParams(() => { }, int.MaxValue);

        public AcceptLoopParams(Action stopMainAction)
            : this(stopMainAction, DEFAULT_MAX_ACCEPT_LOOP_LAUNCH_RETRIES)
        {
        }

        public AcceptLoopParams(Action stopMainLoopAction, int maxAcceptLoopLaunchRetries)
        {
            mStopMainLoopAction = stopMainLoopAction;
            mMaxAcceptLoopLaunchRetries = maxAcceptLoopLaunchRetries;
        }

        public Action StopMainLoopAction { get { return mStopMainLoopAction; } }
        public int MaxAcceptLoopLaunchRetries { get { return mMaxAcceptLoopLaunchRetries; } }

        readonly Action mStopMainLoopAction;
        readonly int mMaxAcceptLoopLaunchRetries;
    }
}
