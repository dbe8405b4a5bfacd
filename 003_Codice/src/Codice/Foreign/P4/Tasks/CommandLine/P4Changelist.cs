using System;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    /// <summary>
    /// Summary row as returned by GetChangelists, without the file list.
    /// </summary>
    public class P4Changelist
    {
        /// <summary>
        /// Changelist Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Changelist submit date
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Changelist owner
        /// </summary>
        public string Owner { get; set; }

        /// <summary>
        /// Changelist description
        /// </summary>
        public string Description { get; set; }

        public P4Changelist()
        {
        }
    }
}
