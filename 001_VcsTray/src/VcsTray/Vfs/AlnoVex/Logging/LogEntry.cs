/*
 * Holds one log record (severity, message, optional exception) with readonly fields, and renders
 * it as text.
 */
using System;
using System.Text;

namespace VcsTray.Vfs.AlnoVex.Logging
{
    public class LogEntry
    {
        public readonly LoggingEventType Severity;
        public readonly string Message;
        public readonly Exception Exception;

        public LogEntry(LoggingEventType severity, string message, Exception exception = null)
        {
            // A null message is stored as empty, so ToString and the prefixing in PrefixLogger
            // never concatenate a null.
            if (message == null)
                message = string.Empty;
            Severity = severity;
            Message = message;
            Exception = exception;
        }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();

            string severityMessage = string.Empty;

            // Only Error, Fatal and Warning get a label; Information and any other severity print
            // the bare message.
            switch (Severity)
            {
            case LoggingEventType.Error:
                severityMessage = "Error: ";
                break;
            case LoggingEventType.Fatal:
                severityMessage = "Fatal: ";
                break;
            case LoggingEventType.Warning:
                severityMessage = "Warning: ";
                break;
            }

            // Example: Warning "disk low" with an exception gives "Warning: disk low", a line
            // break, then the exception text. An empty message with an exception prints only the
            // exception text, with no label.
            if (!string.IsNullOrEmpty(Message))
            {
                str.Append(severityMessage + Message);
                if (Exception != null)
                    str.AppendLine("");
            }
            if (Exception != null)
            {
                str.Append(Exception.ToString());
            }

            return str.ToString();
        }
    }
}
