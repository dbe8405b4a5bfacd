/*
 * Exception whose message is a lookup key, with its format arguments kept in a public array.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignSCMLocalizableException : ForeignSCMException
    {
        public String[] Arguments;

        public ForeignSCMLocalizableException(
            string key,
            params String[] args)
            : base(key)
        {
            Arguments = args;
        }
    }
}
