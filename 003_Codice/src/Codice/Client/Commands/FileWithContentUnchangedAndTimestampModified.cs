/*
 * Immutable pair of a file path and its last-modified UTC time, set once in the constructor.
 */
using System;

namespace Codice.Client.Commands
{
    public class FileWithContentUnchangedAndTimestampModified
    {
        public readonly string Path;
        public readonly DateTime LastModifiedUtc;

        public FileWithContentUnchangedAndTimestampModified(string path, DateTime lastModifiedUtc)
        {
            Path = path;
            LastModifiedUtc = lastModifiedUtc;
        }
    }
}
