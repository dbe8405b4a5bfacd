/*
 * Base class for commands that let the user edit a file in an external program. The editor comes
 * from a named environment variable, or optionally from a platform default. The file's last write
 * time is compared before and after the editor runs. Only a changed timestamp leads to the
 * subclass's ProcessFileContent producing a result; otherwise the result is null.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal abstract class ExternalEditor
    {
        /// <summary>
        /// Called only after the file's last write time has changed; it turns the edited file into
        /// the value returned by GetFromExternalProgram.
        /// </summary>
        protected abstract string ProcessFileContent(string path);

        protected ExternalEditor(ICmdNotifier notifier)
        {
            mCmdNotifier = notifier;
        }

        /// <summary>
        /// Returns null in three cases: no editor is resolved, the timestamp is unchanged, or
        /// launching the editor throws. A launch failure is reported through the notifier, together
        /// with the editor's name.
        /// </summary>
        protected string GetFromExternalProgram(
            string variable, string path, bool returnDefault)
        {
            string result = null;
            // The write time is captured before the editor starts. A save that rewrites identical
            // content still changes the timestamp, so it counts as an edit.
            DateTime lastEditingTime = File.GetLastWriteTime(path);

            string editor = GetEditor(variable, returnDefault);

            if (string.IsNullOrEmpty(editor))
                return result;

            try
            {
                // The full path is wrapped in quotes so that a path containing spaces reaches the
                // editor as a single argument.
                ProcessExecutor.Execute(editor, "\"" + Path.GetFullPath(path) + "\"", true, true);

                DateTime lastEditingTimeAfterEdit = File.GetLastWriteTime(path);

                if (lastEditingTimeAfterEdit != lastEditingTime)
                    result = ProcessFileContent(path);
            }
            catch
            {
                mCmdNotifier.NotifyError(string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CANT_RUN_EDITOR),
                    editor));
            }

            return result;
        }

        /// <summary>
        /// A non-empty environment value always wins. If the value is unset or empty and
        /// returnDefault is false, that empty result makes the caller give up. Otherwise the
        /// default is notepad.exe on Windows and vi elsewhere.
        /// </summary>
        string GetEditor(string variable, bool returnDefault)
        {
            string result = Environment.GetEnvironmentVariable(variable);

            if (!string.IsNullOrEmpty(result))
                return result;

            if (!returnDefault)
                return result;

            if (PlatformIdentifier.IsWindows())
                return WIN_DEFAULT_EDITOR;

            return UNIX_DEFAULT_EDITOR;
        }

        protected ICmdNotifier mCmdNotifier;

        protected const string WIN_DEFAULT_EDITOR = "notepad.exe";
        protected const string UNIX_DEFAULT_EDITOR = "vi";
    }
}
