/*
 * Decides when this process must reload shared state: IsResetNeeded is true when the shared file
 * holds a newer time than the local reset time. NotifyReset writes the current time to both, and
 * UpdateLocalResetTime moves only the local one.
 */
using System;

namespace Codice.CM.Server
{
    public class MultiInstanceResetControlFile
    {
        public MultiInstanceResetControlFile(string filePath)
        {
            mControlTimestamp = new FileTimestamp(filePath);
        }

        public bool IsResetNeeded()
        {
            return mResetTime < mControlTimestamp.Read();
        }

        public void NotifyReset()
        {
            mResetTime = DateTime.UtcNow;
            mControlTimestamp.Write(mResetTime);
        }

        public void UpdateLocalResetTime()
        {
            mResetTime = DateTime.UtcNow;
        }

        public DateTime GetLocalResetTime()
        {
            return mResetTime;
        }

        readonly FileTimestamp mControlTimestamp;

        /// <summary>
        /// Starts at construction time, so timestamps written earlier do not count as a needed
        /// reset.
        /// </summary>
        DateTime mResetTime = DateTime.UtcNow;
    }
}
