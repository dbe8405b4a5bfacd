/*
 * Reports a batch of change records to the WinFsp host. Notify opens a notification bracket with
 * NotifyBegin, expands each record into host notifications through AddTransformNotifyData, sends
 * them all in one call and closes with NotifyEnd. Failures are logged as warnings and never
 * thrown, so callers get no sign that a batch was dropped.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Fsp;
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace VcsTray.Vfs.Writable.WinFsp
{
    internal class NotifyEventsWinFsp
    {
        public NotifyEventsWinFsp(FileSystemHost host)
        {
            mHost = host;
        }

        public void Notify(IEnumerable<NotifyData> data)
        {
            try
            {
                // With no host, the batch is discarded without logging.
                if (mHost == null)
                    return;

                // Notifications are sent only after a successful NotifyBegin. If it fails, the
                // batch is dropped and NotifyEnd is not called.
                int result = mHost.NotifyBegin(uint.MaxValue);

                if (result != STATUS_SUCCESS)
                {
                    mLog.WarnFormat(
                        "FileSystemHost.NotifyBegin() returned {0}",
                        result);
                    return;
                }

                List<NotifyInfo> notifyInfo = new List<NotifyInfo>();

                // If transforming or sending throws, NotifyEnd still runs before the rethrow so
                // the open bracket is closed. The outer catch then logs the error.
                try
                {
                    foreach (NotifyData item in data)
                        AddTransformNotifyData(item, notifyInfo);

                    result = mHost.Notify(notifyInfo.ToArray());
                }
                catch
                {
                    mHost.NotifyEnd();
                    throw;
                }

                // A failed Notify is only logged, and NotifyEnd below still closes the bracket.
                if (result != STATUS_SUCCESS)
                {
                    mLog.WarnFormat(
                        "FileSystemHost.Notify() returned {0}",
                        result);
                }

                result = mHost.NotifyEnd();

                if (result != STATUS_SUCCESS)
                {
                    mLog.WarnFormat(
                        "FileSystemHost.NotifyEnd() returned {0}",
                        result);
                    return;
                }
            }
            catch (Exception e)
            {
                mLog.Warn(
                    "Error triggering the change events. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Appends one or two host notifications per record, choosing the action and filter from
        /// the change kind and whether the path is a directory. For example, a created file a\b.txt
        /// yields Added with FileName and then Modified with Size and LastWrite, both for \a\b.txt.
        /// </summary>
        static void AddTransformNotifyData(
            NotifyData data,
            List<NotifyInfo> notifications)
        {
            // Host file names begin with a backslash, so the relative path a\b becomes \a\b.
            string filename = PATH_SEPARATOR + data.RelativePath;

            switch (data.Type)
            {
                case NotifyType.Created:
                    if (data.IsDirectory)
                    {
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Added,
                            Filter = NotifyFilter.DirName
                        });
                    }
                    else
                    {
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Added,
                            Filter = NotifyFilter.FileName
                        });
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Modified,
                            Filter = NotifyFilter.Size |
                                     NotifyFilter.LastWrite
                        });
                    }
                    break;
                // Changed files also report Size, while directories report only access and write
                // times.
                case NotifyType.Changed:
                    if (data.IsDirectory)
                    {
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Modified,
                            Filter = NotifyFilter.LastAccess |
                                     NotifyFilter.LastWrite
                        });
                    }
                    else
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Modified,
                            Filter =
                                NotifyFilter.LastAccess
                                | NotifyFilter.LastWrite
                                | NotifyFilter.Size
                        });
                    break;
                // A deleted directory first reports a LastAccess modification and then its
                // removal.
                case NotifyType.Deleted:
                    if (data.IsDirectory)
                    {
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Modified,
                            Filter = NotifyFilter.LastAccess
                        });
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Removed,
                            Filter = NotifyFilter.DirName
                        });
                    }
                    else
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Removed,
                            Filter = NotifyFilter.FileName
                        });
                    break;
                // The old name is emitted alone. When records come from
                // MarkFilesAsDirtyOperations, the matching RenamedNewPath record follows right
                // after it.
                case NotifyType.RenamedOldPath:
                    if (data.IsDirectory)
                    {
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.RenamedOldName,
                            Filter = NotifyFilter.DirName
                        });
                    }
                    else
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.RenamedOldName,
                            Filter = NotifyFilter.FileName
                        });
                    break;
                // A renamed directory also reports a LastAccess modification after its new name.
                case NotifyType.RenamedNewPath:
                    if (data.IsDirectory)
                    {
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.RenamedNewName,
                            Filter = NotifyFilter.DirName,
                        });
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.Modified,
                            Filter = NotifyFilter.LastAccess,
                        });
                    }
                    else
                        notifications.Add(new NotifyInfo
                        {
                            FileName = filename,
                            Action = NotifyAction.RenamedNewName,
                            Filter = NotifyFilter.FileName
                        });
                    break;
                default:
                    throw new NotSupportedException($"Not supported NotifyType {data.Type}");
            }
        }

        /// <summary>
        /// Zero is the NTSTATUS success code that the host methods are checked against.
        /// </summary>
        const int STATUS_SUCCESS = 0;
        const string PATH_SEPARATOR = "\\";

        readonly FileSystemHost mHost;

        static readonly ILog mLog = LogManager.GetLogger("HistoryDirectory");
    }
}
