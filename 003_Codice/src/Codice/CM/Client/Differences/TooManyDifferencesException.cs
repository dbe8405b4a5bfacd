/*
 * Exception carrying the localized too-many-differences message, optionally wrapping the
 * OutOfMemoryException that caused it; its constructors are internal, so only its own assembly can
 * create it.
 */
using System;

namespace Codice.CM.Client.Differences
{
    public class TooManyDifferencesException : Exception
    {
        internal TooManyDifferencesException(OutOfMemoryException innerException)
            : base(
                DifferencesLocalization.GetString(DifferencesLocalization.Name.TooManyDifferences),
                innerException)
        { 
        }

        internal TooManyDifferencesException()
            : base(
                DifferencesLocalization.GetString(DifferencesLocalization.Name.TooManyDifferences))
        {
        }
    }
}
