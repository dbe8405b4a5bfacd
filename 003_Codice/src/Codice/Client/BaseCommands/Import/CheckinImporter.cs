/*
 * Runs one import checkin inside a repository transaction, with an author set on the call context.
 * Each PerformCheckin creates a new transaction id, sets it and the author on
 * CmCallContext.Current, checks in either a changed tree or an existing root revision on the
 * branch, and then commits. On any failure it rolls back and throws a new exception with a
 * localized message; if the rollback itself fails, that error is only logged. The transaction and
 * the author are cleared from the call context in every case. The overloads without a committer
 * pass an empty one.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Import
{
    public sealed class CheckinImporter
    {
        static readonly ILog mLog = LogManager.GetLogger("import");

        readonly RepositoryInfo mRepInfo;
        readonly IItemHandler mItemHandler;
        readonly IRepositoryHandler mRepositoryHandler;

        internal CheckinImporter(
            RepositoryInfo repInfo,
            IItemHandler itemHandler,
            IRepositoryHandler repositoryHandler)
        {
            mRepInfo = repInfo;
            mItemHandler = itemHandler;
            mRepositoryHandler = repositoryHandler;
        }

        /// <summary>
        /// The owner is passed as the author with an empty committer; if the owner is empty too,
        /// Credentialization falls back to the current user's SEID.
        /// </summary>
        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            ChangedNode changedTree,
            string commitId,
            long brId,
            string owner)
        {
            return PerformCheckin(ciSource, changedTree, commitId, brId, owner, string.Empty);
        }

        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            ChangedNode changedTree,
            string commitId,
            long brId,
            string author,
            string committer)
        {
            // A fresh id on each call, so every checkin commits or rolls back on its own.
            Guid trId = Guid.NewGuid();

            Credentialization credentialization = new Credentialization();
            credentialization.SetAuthor(author, committer);

            try
            {
                CmCallContext.Current.SetCurrentTransaction(trId);

                // Checks in with merge creation and moved-info creation both enabled.
                CheckInResult result = mItemHandler.CheckIn(
                                                mRepInfo.Id, brId, changedTree, ciSource,
                                                CheckinOptions.CreateMerge |
                                                CheckinOptions.CreateMovedInfo);

                mRepositoryHandler.RepCommitTransaction(trId);

                return result;
            }
            catch (Exception ex)
            {
                // Errors from the rollback are logged and swallowed, so the exception built from
                // the original error is the one thrown.
                SafeRollbackTransaction(trId, commitId, brId, mRepositoryHandler);
                throw BuildCheckinException(commitId, ex);
            }
            finally
            {
                // Runs after both commit and rollback, so the call context never carries this
                // transaction or author into later calls.
                CmCallContext.Current.CleanCurrentTransaction();
                credentialization.CleanAuthor();
            }
        }

        /// <summary>
        /// Same flow as the changed-tree overload, but the checkin points at an existing root
        /// revision instead of a tree of changes.
        /// </summary>
        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            long rootRevId,
            string commitId,
            long brId,
            string owner)
        {
            return PerformCheckin(ciSource, rootRevId, commitId, brId, owner, string.Empty);
        }

        internal CheckInResult PerformCheckin(
            CheckinSource ciSource,
            long rootRevId,
            string commitId,
            long brId,
            string author,
            string committer)
        {
            Guid trId = Guid.NewGuid();

            Credentialization credentialization = new Credentialization();
            credentialization.SetAuthor(author, committer);

            try
            {
                CmCallContext.Current.SetCurrentTransaction(trId);

                CheckInResult result = mItemHandler.CheckIn(
                                                mRepInfo.Id, brId, rootRevId, ciSource,
                                                CheckinOptions.CreateMerge |
                                                CheckinOptions.CreateMovedInfo);

                mRepositoryHandler.RepCommitTransaction(trId);

                return result;
            }
            catch (Exception ex)
            {
                SafeRollbackTransaction(trId, commitId, brId, mRepositoryHandler);

                throw BuildCheckinException(commitId, ex);
            }
            finally
            {
                CmCallContext.Current.CleanCurrentTransaction();
                credentialization.CleanAuthor();
            }
        }

        /// <summary>
        /// Any exception from the rollback is logged at error level with the commit id and branch,
        /// and is not rethrown.
        /// </summary>
        static void SafeRollbackTransaction(
            Guid trId,
            string commitId,
            long brId,
            IRepositoryHandler repositoryHandler)
        {
            try
            {
                repositoryHandler.RepRollbackTransaction(trId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error rolling back the checkin for commmit '{0}' at branch {1}. Error: {2}",
                    commitId, brId, ex.Message);
            }
        }

        /// <summary>
        /// The full message and stack trace go to the fatal log. The returned exception carries
        /// only the commit id and the original message, formatted with the localized
        /// ErrorImportingCommit text, and does not wrap the original exception.
        /// </summary>
        static Exception BuildCheckinException(string commitId, Exception e)
        {
            string exceptionMessage = Environment.NewLine +
                e.Message +
                Environment.NewLine +
                e.StackTrace;

            mLog.FatalFormat(
                "Error importing commit {0}.{1}",
                commitId,
                exceptionMessage);

            return new Exception(
                string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ErrorImportingCommit),
                              commitId, e.Message));
        }
    }
}
