/*
 * Returns the paths of the errors whose exception is a CmException with a key message that
 * CheckoutFileConflicts treats as a lock error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands.Merge.ApplyMergeOperations;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class GetPathsNotCheckedOutWithLockErrors
    {
        public static List<string> Get(List<ItemError> errors)
        {
            // A null or empty error list gives null; errors with no lock failures give an empty
            // list.
            if (errors == null || errors.Count == 0)
                return null;

            return errors
                .Where(e => IsLockException(e.Error))
                .Select(e => e.Path)
                .ToList();
        }

        static bool IsLockException(Exception e)
        {
            // Other exception types are never lock errors, since only a CmException carries a
            // KeyMessage.
            if (!(e is CmException))
                return false;

            return CheckoutFileConflicts.IsLockException(((CmException)e).KeyMessage);
        }
    }
}
