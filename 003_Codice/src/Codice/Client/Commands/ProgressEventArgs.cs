/*
 * Base progress event data: display text and a Cancel flag that starts false.
 */
using System;

namespace Codice.Client.Commands
{
    public class ProgressEventArgs
    {
        public string ProgressText;
        public bool Cancel;

        /// <summary>
        /// Sets the text to empty rather than null.
        /// </summary>
        public ProgressEventArgs()
        {
            ProgressText = String.Empty;
        }

	public ProgressEventArgs(string progressText)
        {
            ProgressText = progressText;
	}
    }
}
