/*
 * Creates a support bundle at a given path. It reports the start and the created path through the
 * command notifier and turns any exception into an error notification plus a false result.
 */
using System;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class SupportBundleCmdImpl : CmdImpl
    {
        public SupportBundleCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public bool CreateSupportBundle(string outputpath)
        {
            try
            {
                mCmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.SupportBundleCreating));

                // The path is converted by Platform.GetPath before its directory is derived, so
                // the directory check works on the converted form.
                outputpath = Platform.GetPath(outputpath);

                CreateDirectoryIfNeeded(outputpath);

                bool result = SystemInfoBundle.Create(outputpath, mCmdNotifier);

                // The created message is sent only when SystemInfoBundle.Create reports success. A
                // false result is returned with no extra message.
                if (result)
                    mCmdNotifier.NotifyMessage(String.Format(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.SupportBundleCreated), outputpath));

                return result;
            }
            catch (Exception e)
            {
                mCmdNotifier.NotifyError(e.Message);

                return false;
            }
        }

        /// <summary>
        /// The output path names the bundle file itself, so it is the parent directory that gets
        /// created when missing.
        /// </summary>
        static void CreateDirectoryIfNeeded(string outputpath)
        {
            string outputdirectory = Path.GetDirectoryName(outputpath);

            if (!Directory.Exists(outputdirectory))
            {
                Directory.CreateDirectory(outputdirectory);
            }
        }
    }
}
