/*
 * Plain holder pairing a merge warning's text with its severity; both values can still be changed
 * after construction.
 */
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeWarningMessage
    {
        public string Message
        {
            get { return mMessage; }
            set { mMessage = value; }
        }
        public MergeWarningSeverity Severity
        {
            get { return mSeverity; }
            set { mSeverity = value; }
        }
        public MergeWarningMessage(string message, MergeWarningSeverity severity)
        {
            mMessage = message;
            mSeverity = severity;
        }
        private string mMessage;
        private MergeWarningSeverity mSeverity;
    }
}
