/*
 * Dry-runs a checkin of a head changed tree through IItemHandler.TryCheckIn and reduces the
 * outcome to None, OutOfDateHead or NotAllowedChanges. Failures arrive either as thrown
 * exceptions, handled in CheckPermissions, or as a returned array, scanned by
 * CheckTryCheckinResult. Path-security errors are reported through IAddIgnoredError only when
 * errors may be ignored. Any other failure is rethrown.
 */
using System;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;

namespace Codice.CM.Common.Checkin.Partial
{
    internal static class CheckinPermissionsChecker
    {
        internal enum ErrorType
        {
            None,
            OutOfDateHead,
            NotAllowedChanges
        }

        internal interface IAddIgnoredError
        {
            void Add(MountPointId mountId, object itemId, CmException ex);
        }

        internal static ErrorType CheckPermissions (
            MountPointId mountId,
            RepId repId,
            ChangedNode headChgTree,
            long headCsetId,
            long branchId,
            string comment,
            bool bIgnoreErrors,
            IAddIgnoredError addIgnoreError,
            IItemHandler itemHandler
        )
        {
            // The loaded head changeset goes with the dry run, so a stale head shows up as
            // merge-needed or changeset-not-found.
            TryCheckinSource source = BuildTryCheckinSource(headCsetId, comment);

            try
            {
                CheckinException[] errors = itemHandler.TryCheckIn(
                    repId,
                    branchId,
                    headChgTree,
                    source,
                    TryCheckinOptions.IsGluonTryCheckin);

                return CheckTryCheckinResult(
                    mountId,
                    errors,
                    bIgnoreErrors,
                    addIgnoreError);
            }
            catch (CmMergeNeededException)
            {
                // A thrown merge-needed error means the head is out of date, not that permissions
                // are missing.
                return ErrorType.OutOfDateHead;
            }
            catch (CmException ex)
            {
                // A missing changeset is treated as an out-of-date head. Every other CmException
                // propagates.
                if (ex.KeyMessage == "CS_NOT_FOUND")
                {
                    return ErrorType.OutOfDateHead;
                }

                throw;
            }
        }

        static TryCheckinSource BuildTryCheckinSource (long headCset, string comment)
        {
            TryCheckinSource source = new TryCheckinSource();
            source.comment = comment;
            source.loadedChangesetId = headCset;
            return source;
        }

        static ErrorType CheckTryCheckinResult (
            MountPointId mountId, CheckinException[] exceptions,
            bool bIgnoreErrors, IAddIgnoredError addIgnoredError
        )
        {
            // Example: merge-needed then path-security with errors ignored gives OutOfDateHead and
            // then NotAllowedChanges. The reverse order keeps NotAllowedChanges, because the merge
            // branch does not overwrite a result that is already set.
            ErrorType result = ErrorType.None;

            if (exceptions == null || exceptions.Length == 0)
                return result;

            foreach (CheckinException e in exceptions)
            {
                // Same-data errors are skipped and never affect the result.
                if (e.Exception.KeyMessage == "CANT_CHECKIN_SAME_DATA")
                {
                    continue;
                }

                if (e.Exception.KeyMessage == "CS_NOT_FOUND")
                {
                    // Returns at once, even if earlier entries already recorded ignored errors.
                    return ErrorType.OutOfDateHead;
                }

                if (e.Exception is CmMergeNeededException)
                {
                    if (result != 0)
                    {
                        continue;
                    }
                    result = ErrorType.OutOfDateHead;
                }
                else
                {
                    // When errors are not ignored, the first non-merge error is thrown. When they
                    // are, only path-security errors are tolerated.
                    if (!bIgnoreErrors)
                        throw e.Exception;

                    if (e.Exception is CmPathSecurityException)
                    {
                        addIgnoredError.Add(mountId, e.ItemId, e.Exception);
                        result = ErrorType.NotAllowedChanges;
                    }
                    else
                        throw e.Exception;
                }
            }

            return result;
        }
    }
}
