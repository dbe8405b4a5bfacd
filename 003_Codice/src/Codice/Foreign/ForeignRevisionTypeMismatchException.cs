/*
 * Signals that a revision was of an unexpected type; it derives from InvalidCastException and
 * supplies a default message when none is given.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignRevisionTypeMismatchException : InvalidCastException
    {
        public ForeignRevisionTypeMismatchException()
            :base("A revision type mismatch has occurred")
        {
        }

        public ForeignRevisionTypeMismatchException(string message)
            :base(message)
        {
        }
    }
}
