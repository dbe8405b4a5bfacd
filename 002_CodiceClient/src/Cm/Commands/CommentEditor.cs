/*
 * Gets comment text from an external editor. CreateComment writes a localized hint into a randomly
 * named temp file and hands that file to the inherited editor launcher. ProcessFileContent then
 * turns the saved file into the comment.
 */
using System.IO;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class CommentEditor : ExternalEditor
    {
        public static string EDITOR = "PLASTICEDITOR";

        internal CommentEditor(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        internal string CreateComment()
        {
            string tempFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                using (StreamWriter sw = new StreamWriter(tempFile))
                {
                    sw.Write(string.Format(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CommentTmpFileHint)));
                }

                // The EDITOR name and the temp file go to the launcher, whose result is returned
                // after the finally block deletes the file; the file is deleted even when the
                // launcher throws.
                return GetFromExternalProgram(EDITOR, tempFile, false);
            }
            finally
            {
                BaseServices.DeleteTmpFile(tempFile);
            }
        }

        protected override string ProcessFileContent(string commentsFile)
        {
            using (StreamReader sr = new StreamReader(commentsFile))
            {
                StringBuilder content = new StringBuilder();

                string line = sr.ReadLine();
                while (line != null) 
                {
                    // allow commented lines
                    if (!line.StartsWith("#"))
                        content.AppendLine(line);
                    // Lines starting with '#' are dropped and every kept line gets a line break.
                    // For example, '# hint' followed by 'Fix typo' yields only 'Fix typo' plus a
                    // newline.
                    line = sr.ReadLine();
                }

                return content.ToString();
            }
        }
    }
}
