/*
 * Root exception for foreign system errors; it only passes a message on to Exception.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignSCMException : Exception
    {
        public ForeignSCMException(string message)
            : base(message)
        {
        }
    }
}
