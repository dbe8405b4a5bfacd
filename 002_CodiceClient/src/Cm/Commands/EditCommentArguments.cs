/*
 * Splits the arguments of a comment-editing command into an object spec and a new comment. The
 * comment is either the second positional argument or the full text of a file named by
 * -commentsfile or --commentsfile. Malformed argument shapes return false and leave errorMessage
 * null, so the caller picks its own message. Only problems with the comments file fill
 * errorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal static class EditCommentArguments
    {
        internal static bool TryRead(
            Common.CommandLineArguments cla,
            out string objectSpec,
            out string newComment,
            out string errorMessage)
        {
            objectSpec = null;
            newComment = null;
            errorMessage = null;

            List<string> rawArgs = cla.PeekRemainingRawArguments();

            // The check allows one or two positional values, for example "spec" or "spec comment";
            // zero values or three values fail here.
            if (rawArgs.Count == 0 || rawArgs.Count > ARGUMENTS_COUNT)
                return false;

            // Only the spec is tested for emptiness, so an empty inline comment such as "" is
            // still accepted further down.
            if (rawArgs[0] == string.Empty) return false;

            objectSpec = rawArgs[0];
            // The short form is looked up first, so when both forms are given, the file named by
            // -commentsfile is the one read.
            string commentsFile = cla[COMMENTS_FILE_ARGUMENT_SHORT] ?? cla[COMMENTS_FILE_ARGUMENT];

            if (commentsFile != null)
            {
                // A comments file and an inline comment cannot be combined: "spec text
                // -commentsfile f" fails here.
                if (rawArgs.Count > 1)
                    return false;

                return TryReadCommentsFile(commentsFile, out newComment, out errorMessage);
            }

            // Without a comments file, the second positional value is required and becomes the
            // comment text.
            if (rawArgs.Count == 1)
                return false;

            newComment = rawArgs[1];
            return true;
        }

        /// <summary>
        /// A missing file gets its own "doesn't exist" message. Any exception raised while reading
        /// an existing file is turned into a generic "could not be read" message and does not
        /// propagate.
        /// </summary>
        static bool TryReadCommentsFile(string commentsFile, out string comment, out string errorMessage)
        {
            comment = null;
            errorMessage = null;

            if (!File.Exists(commentsFile))
            {
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.EXC_FILE_DOESNT_EXIST, commentsFile);
                return false;
            }

            try
            {
                comment = File.ReadAllText(commentsFile);
                return true;
            }
            catch (Exception)
            {
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.EXC_FILE_COULD_NOT_BE_READ, commentsFile);
                return false;
            }
        }

        /// <summary>
        /// The largest number of positional values: the object spec plus an inline comment.
        /// </summary>
        const int ARGUMENTS_COUNT = 2;
        const string COMMENTS_FILE_ARGUMENT = "--commentsfile";
        const string COMMENTS_FILE_ARGUMENT_SHORT = "-commentsfile";
    }
}
