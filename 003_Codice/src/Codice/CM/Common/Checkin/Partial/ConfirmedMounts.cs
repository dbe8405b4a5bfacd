/*
 * Holds the mount ids confirmed during a checkin, with the dictionary used as a set, and the
 * after-checkin trigger failures of each mount. These failures can be merged into one
 * CmAfterTriggerException.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common;

namespace Codice.CM.Common.Checkin.Partial
{
    public class ConfirmedMounts
    {
        public void Add(MountPointId mountId)
        {
            // Dictionary.Add throws on a duplicate key, so each mount id may be added only once.
            // The same holds for trigger failures per mount.
            mMounts.Add(mountId, null);
        }

        public void AddAfterCheckinTriggerError(MountPoint mount, Exception ex)
        {
            mFailedTriggers.Add(mount, ex);
        }

        internal bool IsConfirmed(MountPointId mountId)
        {
            return mMounts.ContainsKey(mountId);
        }

        internal bool HasFailedAfterCheckinTriggers()
        {
            return mFailedTriggers.Count > 0;
        }

        /// <summary>
        /// Builds one line per failure, in the form "repspec: message". Needs at least one failure,
        /// or the Substring length below goes negative, so check HasFailedAfterCheckinTriggers
        /// first.
        /// </summary>
        internal CmAfterTriggerException GetAfterCheckinTriggerError()
        {
            string errors= string.Empty;
            foreach(var mountTriggerError in mFailedTriggers)
            {
                errors += string.Format("{0}: {1}{2}",
                    mountTriggerError.Key.RepSpec,
                    mountTriggerError.Value.Message,
                    Environment.NewLine);
            }
            // Removes only the newline after the last failure.
            errors = errors.Substring(0, errors.Length - Environment.NewLine.Length);
            return new CmAfterTriggerException("TRIGGER_ERROR_MSG", errors);
        }

        Dictionary<MountPointId, object> mMounts = new Dictionary<MountPointId, object>();
        Dictionary<MountPoint, Exception> mFailedTriggers = new Dictionary<MountPoint, Exception>();
    }
}
