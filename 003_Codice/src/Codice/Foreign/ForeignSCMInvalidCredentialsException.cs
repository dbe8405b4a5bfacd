/*
 * Signals rejected credentials. The parameterless form passes a null message, so Exception
 * supplies its own default text.
 */
namespace Codice.Foreign
{
    public class ForeignSCMInvalidCredentialsException : ForeignSCMException
    {
        public ForeignSCMInvalidCredentialsException()
            : base(null)
        { }

        public ForeignSCMInvalidCredentialsException(string message)
            : base(message)
        { }
    }
}
