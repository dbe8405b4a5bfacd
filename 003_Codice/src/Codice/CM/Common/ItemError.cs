/*
 * Immutable pair of an item path and the exception raised for it.
 */
using System;

namespace Codice.CM.Common
{
    public class ItemError
    {
        public readonly string Path;
        public readonly Exception Error;

        public ItemError(string path, Exception error)
        {
            Path = path;
            Error = error;
        }
    }
}
