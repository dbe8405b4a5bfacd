/*
 * Commit exception raised when a commit check fails, optionally carrying the collected failures.
 * The constructors that take no failures object leave Failures null, so readers must handle that
 * case.
 */
namespace Codice.Foreign
{
    public class ForeignSCMCommitCheckFailedException : ForeignSCMCommitException
    {
        public ForeignSCMCommitCheckFailedException()
            : base("Commit check failed")
        { }

        public ForeignSCMCommitCheckFailedException(string message)
            : base(message)
        {}

        public ForeignSCMCommitCheckFailedException(string message, ForeignSCMCommitCheckFailures failures):
            base(message)
        {
            this.failures = failures;
        }

        public ForeignSCMCommitCheckFailures Failures { get { return failures; } }

        ForeignSCMCommitCheckFailures failures;
    }
}
