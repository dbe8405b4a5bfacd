/*
 * A purge request for one file extension, limited to content dated before the given UTC time.
 */
using System;

namespace Codice.CM.Common.Purge
{
    public struct PurgeFileTypeRequest
    {
        public readonly string Extension;
        public readonly DateTime BeforeDateUtc;

        public PurgeFileTypeRequest(
            string extension,
            DateTime beforeDateUtc)
        {
            Extension = extension;
            BeforeDateUtc = beforeDateUtc;
        }
    }
}
