/*
 * Orders a merge's adds, deletes and moves into a sequence that can be applied, by trying each one
 * through abstract hooks that a subclass provides. TryGetSortedOperations first passes the three
 * lists to ComplexDependenciesChecker, with itself as the deleted-source checker, and gets back a
 * queue of operations plus a set of delayed ones. Between InitializeApplication and
 * FinalizeApplication it runs the queue through TryToApplyAndSortOperations, appends the delayed
 * operations, and runs the queue again. Each success is added to the sorted result in the order it
 * succeeded. Whatever still fails is reported, and GetSortedOperations turns that report into a
 * CmException.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common.Merge.Dependencies;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Merge
{
    public abstract class DependenciesChecker : ComplexDependenciesChecker.IDeletedSourceChecker
    {
        /// <summary>
        /// Called back by ComplexDependenciesChecker while it sorts out the operations; GetLogPath
        /// only maps paths for log lines and error text.
        /// </summary>
        public abstract bool IsSourceUnderDeleted(DiffMoved move, Difference deleted);
        protected abstract string GetLogPath(string path);
        protected abstract void InitializeApplication();
        protected abstract void FinalizeApplication();
        /// <summary>
        /// Each TryApply hook reports failure by returning false with a message; exceptions it
        /// throws are caught by ApplyDelete, ApplyAdd and ApplyMove and turned into the same
        /// false-plus-message result.
        /// </summary>
        protected abstract bool TryApplyDelete(Difference op, out string error);
        protected abstract bool TryApplyAdd(Difference op, out string error);
        protected abstract bool TryApplyMove(DiffMoved op, out string error);

        public List<Difference> GetSortedOperations(
            MergeTreeResult merges)
        {
            return GetSortedOperations(
                merges.AddsToApply, merges.DeletesToApply, merges.MovesToApply);
        }

        public List<Difference> GetSortedOperations(
            List<DiffChanged> adds,
            List<DiffChanged> deletes,
            List<DiffMoved> moves)
        {
            List<Difference> sortedOperations;
            List<Difference> notAppliedOperations;
            Dictionary<Difference, string> operationErrors;
            if (TryGetSortedOperations(adds, deletes, moves,
                out sortedOperations, out notAppliedOperations, out operationErrors))
            {
                return sortedOperations;
            }

            // Reached only when some operations were still unapplied after both passes; the
            // exception lists each one with its last error.
            throw BuildOperationsCannotBeAppliedError(
                notAppliedOperations, operationErrors);
        }

        public bool TryGetSortedOperations(
            List<DiffChanged> adds,
            List<DiffChanged> deletes,
            List<DiffMoved> moves,
            out List<Difference> sortedOperations,
            out List<Difference> notAppliedOperations,
            out Dictionary<Difference, string> operationErrors)
        {
            sortedOperations = new List<Difference>();
            notAppliedOperations = new List<Difference>();
            operationErrors = new Dictionary<Difference, string>();

            DependenciesOperations dependencies = ComplexDependenciesChecker.ProcessComplexDependencies(
                adds, deletes, moves, this);

            // With nothing to apply this succeeds with empty lists and calls neither
            // InitializeApplication nor FinalizeApplication.
            if (dependencies.Operations.Count == 0 &&
                dependencies.DelayedOperations.Count == 0)
            {
                return true;
            }

            // InitializeApplication runs before the try, so if it throws, FinalizeApplication is
            // not called; once it returns, the finally block runs FinalizeApplication even when a
            // pass throws.
            InitializeApplication();

            try
            {
                TryToApplyAndSortOperations(dependencies.Operations, sortedOperations, operationErrors);

                // Delayed operations join the back of the queue, behind whatever failed in the
                // first pass, so the second pass retries both groups together.
                foreach (Difference delayedOp in dependencies.DelayedOperations)
                    dependencies.Operations.Enqueue(delayedOp);

                TryToApplyAndSortOperations(
                    dependencies.Operations, sortedOperations, operationErrors);

                if (dependencies.Operations.Count == 0)
                    return true;

                // Every operation left in the queue failed at least once in the last pass, so
                // operationErrors has an entry for it; BuildOperationsCannotBeAppliedError depends
                // on that.
                notAppliedOperations.AddRange(dependencies.Operations);
                return false;
            }
            finally
            {
                FinalizeApplication();
            }
        }

        /// <summary>
        /// Dispatches on status; Changed and any other status fail with a "Not supported operation"
        /// message, so such an operation stays queued until the pass gives up.
        /// </summary>
        protected bool ApplyOperation(Difference op, out string error)
        {
            switch (op.Status)
            {
                case Difference.DiffNodeStatus.Deleted:
                    return ApplyDelete(op, out error);

                case Difference.DiffNodeStatus.Moved:
                    return ApplyMove(op as DiffMoved, out error);

                case Difference.DiffNodeStatus.Added:
                    return ApplyAdd(op, out error);

                default:
                    error = "Not supported operation " + op.Status.ToString();
                    return false;
            }
        }

        /// <summary>
        /// The format gets the mapped path as {0} and the error as {1}; GetLogPath is called only
        /// when debug logging is on.
        /// </summary>
        protected void LogApplyOperationError(string msgFormat, string path, string error)
        {
            if (!mLog.IsDebugEnabled())
                return;

            mLog.DebugFormat(msgFormat, GetLogPath(path), error);
        }

        /// <summary>
        /// {0} and {1} are the mapped source and destination paths, {2} the error.
        /// </summary>
        protected void LogApplyMoveOperationError(
            string msgFormat, string srcPath, string dstPath, string error)
        {
            if (!mLog.IsDebugEnabled())
                return;

            mLog.DebugFormat(msgFormat, GetLogPath(srcPath), GetLogPath(dstPath), error);
        }

        protected Xlink GetDifferenceXlink(Difference add)
        {
            // moved xlinks do not have revision info and thus we need to check
            // whether the item is an xlink by looking for its associated xlink
            if (add.RevInfo != null)
                return null;

            DiffXlinkChanged xlinkDiff = add as DiffXlinkChanged;

            if (xlinkDiff == null)
                return null;

            return xlinkDiff.Xlink;
        }

        /// <summary>
        /// Applies queued operations round-robin. A failure goes to the back of the queue with its
        /// error recorded, and a success is added to result and clears any earlier error. The
        /// counter tracks consecutive failures and resets on each success, so the loop stops when
        /// the queue is empty or when every remaining operation has failed once since the last
        /// success. Example: with A, B, C queued, A fails (1), B succeeds (0), C fails (1), A fails
        /// (2); two remain, so the loop ends with C and A still queued.
        /// </summary>
        protected virtual void TryToApplyAndSortOperations(
            Queue<Difference> operations,
            List<Difference> result,
            Dictionary<Difference, string> errors)
        {
            int operationsWithoutAnyMoveCount = 0;
            while (operations.Count > 0 && operationsWithoutAnyMoveCount < operations.Count)
            {
                string error;
                Difference operationToApply = operations.Dequeue();
                if (ApplyOperation(operationToApply, out error))
                {
                    errors.Remove(operationToApply);

                    operationsWithoutAnyMoveCount = 0;
                    result.Add(operationToApply);
                    continue;
                }

                errors[operationToApply] = error;
                operationsWithoutAnyMoveCount++;
                operations.Enqueue(operationToApply);
            }
        }

        /// <summary>
        /// Each unapplied operation gets its own line, such as M "/src/a" "/dst/a" - Error:
        /// "message", with paths mapped by GetLogPath.
        /// </summary>
        CmException BuildOperationsCannotBeAppliedError(
            List<Difference> notAppliedOperations,
            Dictionary<Difference, string> operationErrors)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Difference operation in notAppliedOperations)
            {
                sb.AppendLine();
                AppendOperationDescription(operation, sb);
                sb.Append(" - Error: ");
                sb.Append('"').Append(operationErrors[operation]).Append('"');
            }

            return new CmException(
                "MERGE_OPS_CANNOT_BE_APPLIED", sb.ToString());
        }

        private void AppendOperationDescription(
            Difference op, StringBuilder sb)
        {
            sb.Append(GetDifferenceChar(op.Status));
            sb.Append(' ');

            // For a move, Path holds the destination, so the source is written first and the line
            // reads source then destination.
            if (op.Status == Difference.DiffNodeStatus.Moved)
                sb.Append('"').Append(GetLogPath(((DiffMoved)op).SrcPath)).Append('"').
                    Append(' ');

            sb.Append('"').Append(GetLogPath(op.Path)).Append('"');
        }

        private static char GetDifferenceChar(Difference.DiffNodeStatus status)
        {
            switch (status)
            {
                case Difference.DiffNodeStatus.Changed: return 'C';
                case Difference.DiffNodeStatus.Added: return 'A';
                case Difference.DiffNodeStatus.Deleted: return 'D';
                case Difference.DiffNodeStatus.Moved: return 'M';
                default:
                    return '?';
            }
        }

        /// <summary>
        /// Turns an exception from the delete hook into a false result that carries the exception
        /// message and is logged at debug level, so the operation is retried later instead of
        /// ending the sort.
        /// </summary>
        bool ApplyDelete(Difference op, out string error)
        {
            try
            {
                return TryApplyDelete(op, out error);
            }
            catch (Exception ex)
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} cannot be applied. Error: {1}",
                    op.Path, ex.Message);

                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same exception-to-error conversion as ApplyDelete, for the add hook.
        /// </summary>
        bool ApplyAdd(Difference op, out string error)
        {
            try
            {
                return TryApplyAdd(op, out error);
            }
            catch (Exception ex)
            {
                LogApplyOperationError(
                    "The add operation for the item {0} cannot be applied. Error: {1}",
                    op.Path, ex.Message);

                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same conversion for the move hook; the log line names both the source and the
        /// destination path.
        /// </summary>
        bool ApplyMove(DiffMoved op, out string error)
        {
            try
            {
                return TryApplyMove(op, out error);
            }
            catch (Exception ex)
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. Error: {2}",
                    op.SrcPath, op.DstPath, ex.Message);

                error = ex.Message;
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
