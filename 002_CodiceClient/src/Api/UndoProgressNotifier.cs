/*
 * Records undone items from progress callbacks. SetProgressElement remembers the current text, and
 * NotifyProgress appends it to UndoneItems. If NotifyProgress arrives without a new
 * SetProgressElement, the last text is added again, or an empty string if none was set yet.
 */
using System.Collections.Generic;

using Codice.Client.Commands;

namespace Codice.Client.Api
{
    internal class UndoProgressNotifier : IProgressNotifier
    {
        internal List<string> UndoneItems
        {
            get { return mUndoneItems; }
        }

        public void SetProgressElement(ProgressEventArgs e)
        {
            mCurrentItem = e.ProgressText;
        }

        public void NotifyProgress()
        {
            mUndoneItems.Add(mCurrentItem);
        }

        public void SetProgressTotalWork(int totalElements) { }

        List<string> mUndoneItems = new List<string>();
        string mCurrentItem = string.Empty;
    }
}
