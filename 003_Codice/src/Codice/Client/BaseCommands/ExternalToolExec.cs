/*
 * Runs a configured external tool command. Variables in the command are replaced first. ArgsParser
 * then splits it into program and arguments and may override the window flag. Merge commands
 * recognized by IsPlasticTool.CheckMerge go to the supplied IToolLauncher; everything else goes to
 * ProcessExecutor. ProtectedExecuteTool wraps this and turns the outcome into a Result.
 */
using Codice.Client.Commands;
using System;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public static class ExternalToolExec
    {
        /// <summary>
        /// The values are explicit: 0 for success, 1 when execution returns false, 2 when an
        /// exception is thrown during execution.
        /// </summary>
        public enum Result
        {
            Succeeded = 0,
            Failed = 1,
            WrongExecution = 2,
        }

        internal static bool ExecuteTool(
            string tool,
            string fileExtensions,
            ToolVariables vars,
            bool bWait,
            bool bNoWindow,
            IToolLauncher toolLauncher)
        {
            string fullToolCmd = tool;

            if (vars != null)
                fullToolCmd = vars.ReplaceVars(fullToolCmd);

            ArgsParser argsParser = new ArgsParser(fullToolCmd, bNoWindow);

            // Without a launcher, even a recognized merge command is started as a plain process.
            if (toolLauncher != null &&
                IsPlasticTool.CheckMerge(argsParser.Program, argsParser.Args))
            {
                return toolLauncher.Launch(
                    argsParser.Program, argsParser.Args, fileExtensions);
            }

            // argsParser.NoWindow is used instead of bNoWindow, so a leading /window or /nowindow
            // in the command takes precedence.
            return ProcessExecutor.Execute(
                argsParser.Program, argsParser.Args, bWait, argsParser.NoWindow);
        }

        internal static Result ProtectedExecuteTool(
            string tool,
            string fileExtensions,
            ToolVariables vars,
            bool bWait,
            bool bNoWindow,
            IToolLauncher toolLauncher)
        {
            try
            {
                return ExecuteTool(tool, fileExtensions, vars, bWait, bNoWindow, toolLauncher) ?
                    Result.Succeeded : Result.Failed;
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace and swallowed, so callers see only
                // WrongExecution.
                mLog.ErrorFormat("ExecuteTool failed: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);

                return Result.WrongExecution;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ExternalToolExec");
    }
}
