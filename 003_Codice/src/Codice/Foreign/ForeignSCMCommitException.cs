/*
 * Base for commit failures against a foreign system, carrying only a message.
 */
namespace Codice.Foreign
{
    public class ForeignSCMCommitException : ForeignSCMException
    {
        public ForeignSCMCommitException(string message)
            : base(message)
        {}
    }
}
