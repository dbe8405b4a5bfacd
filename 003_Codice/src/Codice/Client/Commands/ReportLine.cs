/*
 * Immutable report entry with a severity, message and item path, plus flags for file, unresolved
 * xlink and bad path.
 */
using System;

namespace Codice.Client.Commands
{
    public class ReportLine
    {
        public readonly ReportSeverity Severity;
        public readonly string Message;
        public readonly string ItemPath;
        public readonly bool IsFile;
        public readonly bool IsUnresolvedXlink;
        public readonly bool IsBadPath;

        /// <summary>
        /// Captured in local time when the instance is constructed, since field initializers run
        /// before the constructor body.
        /// </summary>
        public readonly DateTime TimeStamp = DateTime.Now;

        public ReportLine(
            ReportSeverity severity,
            string message,
            string itemPath,
            bool isFile,
            bool isUnresolvedXlink,
            bool isBadPath)
        {
            Severity = severity;
            Message = message;
            ItemPath = itemPath;
            IsFile = isFile;
            IsUnresolvedXlink = isUnresolvedXlink;
            IsBadPath = isBadPath;
        }
    }
}
