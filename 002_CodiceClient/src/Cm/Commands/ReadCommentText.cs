/*
 * Gets a comment from the sources that are set explicitly, in a fixed order of priority. The
 * comments-file option comes first, and the value "-" reads standard input instead. Standard input
 * can be switched off for the whole process through a static flag. Without a file option, the
 * comment argument is used.
 */
using System;
using System.IO;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal static class ReadCommentText
    {
        private static bool mbStdinInputDisabled;
        private const string STDIN_COMMENTS_FILE = "-";

        internal static void DisableStdinInput()
        {
            mbStdinInputDisabled = true;
        }

        /// <summary>
        /// Returns true only for a non-empty comment. When a file is named, an empty file returns
        /// false and the comment argument is not tried.
        /// </summary>
        internal static bool TryFromExplicitSources(
            CommandLineArguments cla,
            out string comment)
        {
            string commentsFile = GetCommentsFileOption(cla);

            if (commentsFile == STDIN_COMMENTS_FILE)
            {
                if (mbStdinInputDisabled)
                    throw new CmClientException("COMMENTSFILE_STDIN_NOT_AVAILABLE");

                return TryFromStdin(out comment);
            }

            if (!string.IsNullOrEmpty(commentsFile))
            {
                if (!File.Exists(commentsFile))
                    throw new CmClientException("COMMENTSFILE_NOT_FOUND", commentsFile);

                comment = File.ReadAllText(commentsFile);

                return !string.IsNullOrEmpty(comment);
            }

            comment = cla.GetComment();

            if (!string.IsNullOrEmpty(comment))
                return true;

            comment = null;
            return false;
        }

        static bool TryFromStdin(out string comment)
        {
            // Trailing CR and LF are removed, so "fix\r\n" becomes "fix", and input made only of
            // newlines gives false.
            comment = Console.In.ReadToEnd().TrimEnd('\r', '\n');

            if (!string.IsNullOrEmpty(comment))
                return true;

            comment = null;
            return false;
        }

        static string GetCommentsFileOption(CommandLineArguments cla)
        {
            // The single-dash form wins, and the double-dash form is read only when the
            // single-dash one is empty.
            string result = cla["-commentsfile"];

            if (string.IsNullOrEmpty(result))
                result = cla["--commentsfile"];

            return result;
        }
    }
}
