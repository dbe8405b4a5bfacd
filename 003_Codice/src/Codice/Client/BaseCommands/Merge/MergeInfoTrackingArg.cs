/*
 * Prepares merge-info tracking for one merge tool command before that command runs. For commands
 * that IsPlasticTool.CheckMerge accepts, it appends a --mergeinfooutput argument naming the
 * tracking file. For any other tool it writes a tool=name line to that file instead and leaves the
 * command unchanged. Any exception is logged and the original command is returned, so tracking
 * never stops the merge.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge
{
    internal static class MergeInfoTrackingArg
    {
        /// <summary>
        /// Example: an executable path ending in mergetool.exe is recorded as tool=mergetool.
        /// </summary>
        internal static string TryAppendOnMergeTool(string command, string eventTrackingMergeInfoFile)
        {
            try
            {
                if (string.IsNullOrEmpty(eventTrackingMergeInfoFile))
                    return command;

                string toolExeFilePath;
                string toolArguments;
                ArgsParser.Parse(command, out toolExeFilePath, out toolArguments);
                string toolExeFileName = Path.GetFileNameWithoutExtension(toolExeFilePath);

                if (!IsPlasticTool.CheckMerge(toolExeFileName, toolArguments))
                {
                    WriteToolToFile(toolExeFileName, eventTrackingMergeInfoFile);
                    return command;
                }

                // Skipped when the command already carries the argument, so the argument is never
                // added twice.
                if (command.IndexOf("--mergeinfooutput=") >= 0)
                    return command;

                return command +
                    " --mergeinfooutput=\"" + eventTrackingMergeInfoFile + "\"";
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Append mergeinfooutput failed: {0}",
                    ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return command;
            }
        }

        static void WriteToolToFile(string toolExeFileName, string eventTrackingMergeInfoFile)
        {
            // StreamWriter overwrites the file, so across a tool chain only the last tool written
            // here remains.
            using (StreamWriter writer = new StreamWriter(eventTrackingMergeInfoFile))
            {
                writer.Write(string.Format("tool={0}", toolExeFileName));
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("MergeInfoTrackingArg");
    }
}
