/*
 * Contract for a command's output sink: plain and raw messages and errors, object display,
 * exception reporting and the text encoding to use. ComVisible(false) keeps the interface hidden
 * from COM clients.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Codice.Client.Commands
{
    [ComVisibleAttribute(false)]
    public interface ICmdNotifier
    {
        void SetEncoding(Encoding encoding);

        void NotifyMessage(string msg);
        void NotifyMessageWrite(string msg);
        void NotifyRawMessage(string msg, params object[] rawFields);
        void NotifyError(string msg);
        void NotifyRawError(string msg, params object[] rawFields);
        void DisplayObject(object obj);
        void NotifyException(Exception ex, object obj);
    }
}
