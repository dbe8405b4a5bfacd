/*
 * Provides the shared base for console commands: each instance is both the command (ICommand) and
 * the notifier (ICmdNotifier) that lower-level operations report through. All output goes through
 * a console printer that is created on first use unless one is set or copied from another command,
 * so a parent command can pass its printer to a subcommand. Plain messages and errors go straight
 * to that printer. The raw variants, once machine-readable mode has been read from the arguments,
 * build a format of numbered placeholders joined by the start, field and end separators, then fill
 * it with the raw fields. Helpers resolve workspaces and repositories from paths, the current
 * directory or arguments through the shared connection, and pick a comment from a file, the
 * command line or an external editor, in that order.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Codice.Client.Cm.Commands
{
    public abstract class BaseConsoleCmd : ICmdNotifier, ICommand
    {
        /// <summary>
        /// Process-wide static flags, initialised to true and shared by every command instance.
        /// </summary>
        public static bool IsOutputRedirected = true;
        public static bool IsInputRedirected = true;

        #region ICommand implementation

        /// <summary>
        /// Derived classes must implement every method defined by ICommand
        /// </summary>
        public abstract int Execute(CommandLineArguments cla);
        /// <summary>
        /// These three hooks feed GetDescription, GetUsage and GetHelp, which concatenate them:
        /// usage is description plus usage text, and help is all three.
        /// </summary>
        protected abstract string DoGetDescription();
        protected abstract string DoGetUsage();
        protected abstract string DoGetHelp();
        #endregion

        /// <summary>
        /// A null printer is ignored, so the current printer, or the one created lazily later,
        /// stays in place.
        /// </summary>
        public void SetConsolePrinter(IConsolePrinter printer)
        {
            if (printer == null)
                return;
            mConsolePrinter = printer;
        }

        /// <summary>
        /// A null reader is ignored, so the current reader, or the one created lazily later, stays
        /// in place.
        /// </summary>
        public void SetConsoleReader(IConsoleReader reader)
        {
            if (reader == null)
                return;
            mConsoleReader = reader;
        }

        /// <summary>
        /// Shares the other command's printer reference. If that command has not created one yet,
        /// the reference is null and this command creates its own on first use.
        /// </summary>
        public void CopyConsolePrinter(BaseConsoleCmd cmd)
        {
            mConsolePrinter = cmd.mConsolePrinter;
        }

        public void CopyConsoleReader(BaseConsoleCmd cmd)
        {
            mConsoleReader = cmd.mConsoleReader;
        }

        /// <summary>
        /// Does nothing by default; DisplayObject forwards here so that subclasses can render
        /// objects.
        /// </summary>
        protected virtual void DoDisplayObject(object obj) {}

        /// <summary>
        /// --machinereadable is a presence flag. Each separator option overrides its default only
        /// when given, so an omitted one keeps a single space between fields and empty line start
        /// and end. This must run before NotifyRawMessage or NotifyRawError for machine-readable
        /// output to take effect.
        /// </summary>
        protected void ReadMachineReadableOptions(
            CommandLineArguments cla)
        {
            mbMachineReadable = cla["--machinereadable"] != null;

            if (cla["--startlineseparator"] != null)
            {
                mStartLineSeparator = cla["--startlineseparator"];
            }

            if (cla["--endlineseparator"] != null)
            {
                mEndLineSeparator = cla["--endlineseparator"];
            }

            if (cla["--fieldseparator"] != null)
            {
                mFieldSeparator = cla["--fieldseparator"];
            }
        }

        public void DisplayObject(object obj)
        {
            DoDisplayObject(obj);
        }

        public void SetEncoding(Encoding encoding)
        {
            // Creates the default printer if none is set yet, so the encoding lands on whichever
            // printer is then used.
            GetConsolePrinter().SetEncoding(encoding);
        }

        #region ICmdNotifier Members

        public void NotifyMessage(string msg)
        {
            NotifyMessage(msg, false);
        }

        /// <summary>
        /// The base implementation ignores isMachineReadable and prints a full line; overrides
        /// receive true for output built by NotifyRawMessage.
        /// </summary>
        public virtual void NotifyMessage(string msg, bool isMachineReadable)
        {
            GetConsolePrinter().WriteLine(msg);
        }

        /// <summary>
        /// In human mode msg is printed and rawFields are ignored. In machine mode msg is ignored:
        /// fields "a" and "b" with the default separators give the format "{0} {1}" and the output
        /// "a b".
        /// </summary>
        public virtual void NotifyRawMessage(string msg, params object[] rawFields)
        {
            if (!mbMachineReadable)
            {
                NotifyMessage(msg);
                return;
            }

            string format = GetMachineReadableFormat(rawFields);

            // An empty format only arises from null or empty rawFields, so machine mode prints
            // nothing when there are no fields.
            if (format == string.Empty)
                return;

            NotifyMessage(string.Format(format, rawFields), true);
        }

        public void NotifyError(string msg)
        {
            NotifyError(msg, false);
        }

        public virtual void NotifyError(string msg, bool isMachineReadable)
        {
            GetConsolePrinter().WriteErrorLine(msg);
        }

        /// <summary>
        /// Works like NotifyRawMessage but writes through the printer's error line.
        /// </summary>
        public virtual void NotifyRawError(string msg, params object[] rawFields)
        {
            if (!mbMachineReadable)
            {
                NotifyError(msg);
                return;
            }

            string format = GetMachineReadableFormat(rawFields);

            if (format == string.Empty)
                return;

            NotifyError(string.Format(format, rawFields), true);
        }

        public void NotifyMessageWrite(string msg)
        {
            // force all prints to stdout never for machine-readable
            if (mbMachineReadable)
                return;

            // Unlike NotifyMessage, this writes without a line terminator.
            GetConsolePrinter().Write(msg);
        }

        public virtual void NotifyException(Exception ex, object obj)
        {
            // The object argument is ignored; the reported exception propagates out of whatever
            // operation called the notifier.
            throw ex;
        }

        #endregion

        /// <summary>
        /// Sets all three separators together and overrides any values read from the command line.
        /// </summary>
        protected void SetMachineReadableSeparators(
            string start,
            string field,
            string end)
        {
            mStartLineSeparator = start;
            mFieldSeparator = field;
            mEndLineSeparator = end;
        }

        protected static RepositoryInfo GetRepositoryFromPath(
            WorkspaceInfo wkInfo,
            string path)
        {
            // Converts the path to platform form before asking the connection's workspace tree
            // handler.
            IWorkspaceTreeHandler workspaceTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            return workspaceTreeHandler.GetRepositoryFromPath(
                wkInfo,
                Client.Common.Platform.GetPath(path));
        }

        protected WorkspaceInfo GetWorkspaceFromPath(string path)
        {
            // Throws ISNOT_WK when the path is not inside a workspace.
            return GetWorkspaceFromPath(path, true);
        }

        protected WorkspaceInfo GetCurrentWorkspace(bool bFailOnNull)
        {
            // bFailOnNull decides whether a current directory outside any workspace throws or
            // yields null.
            return GetWorkspaceFromPath(CurrentDirectory.Get(), bFailOnNull);
        }

        /// <summary>
        /// Turns any failure, such as a current directory outside a workspace or a failed
        /// repository lookup, into null; callers treat null as having no current repository.
        /// </summary>
        protected static RepositoryInfo GetCurrentRepository()
        {
            try
            {
                string path = CurrentDirectory.Get();
                WorkspaceInfo wkInfo = GetWorkspaceFromPath(path, false);
                return GetRepositoryFromPath(wkInfo, path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// -wk takes precedence over --workspace, and the current directory is used when neither is
        /// given. Every result passes through Platform.GetPath.
        /// </summary>
        protected string GetWorkspacePath(CommandLineArguments cla)
        {
            if (cla["-wk"] == null && cla["--workspace"] == null)
                return Client.Common.Platform.GetPath(CurrentDirectory.Get());

            string sInputPath = cla["-wk"];

            if (sInputPath != null)
                return Client.Common.Platform.GetPath(sInputPath);

            return Client.Common.Platform.GetPath(cla["--workspace"]);
        }

        /// <summary>
        /// Precedence is: a readable comments file, then a non-empty comment from the command line,
        /// then the editor named by the CommentEditor.EDITOR environment variable, and otherwise an
        /// empty string. A file's content is returned even when it is empty.
        /// </summary>
        protected string GetComment(CommandLineArguments cla)
        {
            string cmtFromFile = TryGetCommentFromFile(cla);

            if (cmtFromFile != null)
                return cmtFromFile;

            string cmtFromCLI = DoGetCommentFromCLI(cla);

            if (!string.IsNullOrEmpty(cmtFromCLI))
                return cmtFromCLI;

            if (ExternalEditorDefined())
                return DoGetCommentFromEditor();

            return string.Empty;
        }

        bool ExternalEditorDefined()
        {
            // Only checks that the variable is set and non-empty.
            string editor = Environment.GetEnvironmentVariable(
                CommentEditor.EDITOR);

            if (string.IsNullOrEmpty(editor))
                return false;

            return true;
        }

        string DoGetCommentFromEditor()
        {
            return new CommentEditor(this).CreateComment();
        }

        string DoGetCommentFromCLI(CommandLineArguments cla)
        {
            return cla.GetComment();
        }

        /// <summary>
        /// -commentsfile is tried first, and --commentsfile when the first is absent or empty. A
        /// missing file or any read error yields null, so GetComment falls back to the other
        /// sources instead of failing.
        /// </summary>
        string TryGetCommentFromFile(CommandLineArguments cla)
        {
            string sCommentsFile = cla["-commentsfile"];

            if (string.IsNullOrEmpty(sCommentsFile))
                sCommentsFile = cla["--commentsfile"];

            if (string.IsNullOrEmpty(sCommentsFile))
                return null;

            if (!File.Exists(sCommentsFile))
                return null;

            try
            {
                using (StreamReader sr = new StreamReader(sCommentsFile))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        protected WorkspaceInfo GetWorkspaceFromArgument(
            IWorkspaceHandler wkHandler,
            string wk)
        {
            // Arguments starting with "wk:" are resolved as a spec, which notifies and returns
            // null on bad input. Anything else is treated as a path and throws ISNOT_WK when no
            // workspace contains it.
            if (wk.StartsWith("wk:"))
                return GetWorkspaceFromSpec(wkHandler, wk);

            WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(
                Client.Common.Platform.GetPath(wk));

            if (wkInfo == null)
            {
                throw new CmException(
                    "ISNOT_WK",
                    Client.Common.Platform.GetPath(wk));
            }

            return wkInfo;
        }

        protected WorkspaceInfo GetWorkspaceFromSpec(
            IWorkspaceHandler wkHandler, string wkspec)
        {
            SpecGenerator specGen = new SpecGenerator();

            // A spec that cannot be parsed and a spec that resolves to no workspace both report
            // the same MalformedWorkspaceSpec message and return null.
            WorkspaceSpec spec = specGen.GenWorkspaceSpec(wkspec);

            if (spec == null)
            {
                NotifyMessage(
                    Client.BaseCommands.BaseCommandsLocalization.GetString(
                        Client.BaseCommands.BaseCommandsLocalization.Name.MalformedWorkspaceSpec));
                return null;
            }

            WorkspaceInfo wkInfo = SpecResolver.ResolveWokspaceSpec(spec);

            if (wkInfo == null)
            {
                NotifyMessage(
                    Client.BaseCommands.BaseCommandsLocalization.GetString(
                        Client.BaseCommands.BaseCommandsLocalization.Name.MalformedWorkspaceSpec));
            }

            return wkInfo;
        }

        /// <summary>
        /// Builds a composite format with one placeholder per argument; three arguments with start
        /// "&lt;", field "|" and end "&gt;" give "&lt;{0}|{1}|{2}&gt;".
        /// </summary>
        string GetMachineReadableFormat(object[] args)
        {
            if (args == null || args.Length == 0)
                return string.Empty;

            IEnumerable<int> range = Enumerable.Range(0, args.Length);

            IEnumerable<string> scapedArgs = range.Select(
                i => "{" + i.ToString() + "}");

            return mStartLineSeparator +
                string.Join(mFieldSeparator, scapedArgs.ToArray()) +
                mEndLineSeparator;
        }

        protected static WorkspaceInfo GetWorkspaceFromPath(
            string path, bool bFailOnNull)
        {
            try
            {
                // The path is first passed through Platform.GetSymLinkPath. If that throws,
                // bFailOnNull chooses between rethrowing and returning null.
                path = Client.Common.Platform.GetSymLinkPath(path);
            }
            catch
            {
                // Failed to get the symlink
                if (bFailOnNull)
                    throw;
                return null;
            }

            IWorkspaceHandler workspaceHandler = CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = workspaceHandler.GetWorkspaceFromPath(path);

            // After the lookup, a missing workspace throws ISNOT_WK only when bFailOnNull is set;
            // otherwise null is returned.
            if (bFailOnNull && wkInfo == null)
            {
                throw new CmException(
                    "ISNOT_WK", path);
            }

            return wkInfo;
        }

        /// <summary>
        /// Returns false at the first missing step: no workspace at the current directory, an empty
        /// client path, an unresolvable repository or an empty server. repServer is null on every
        /// false return.
        /// </summary>
        internal static bool TryGetRepServerFromWorkspace(out string repServer)
        {
            repServer = null;

            if (!GetWorkspaceInfo.TryFromCurrentDirectory(out WorkspaceInfo wkInfo))
                return false;

            if (string.IsNullOrEmpty(wkInfo.ClientPath))
                return false;

            if (!Client.BaseCommands.GetRepositoryInfo.TryFromPath(wkInfo, wkInfo.ClientPath, out RepositoryInfo repInfo))
                return false;

            if (string.IsNullOrEmpty(repInfo.Server))
                return false;

            repServer = repInfo.Server;

            return true;
        }

        /// <summary>
        /// An explicit server argument wins and is resolved through the org resolver. Otherwise the
        /// current repository's server is used, then the client config default, and
        /// CANNOT_CONNECT_REPSERVER is thrown if the result is still null.
        /// </summary>
        internal static string GetServerNameOrDefault(
            string serverArgument,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!string.IsNullOrEmpty(serverArgument))
            {
                return ResolveServer.FromUserInput(serverArgument, unityOrgResolver);
            }

            RepositoryInfo repInfo = GetCurrentRepository();

            string server = repInfo != null ?
                repInfo.Server : ClientConfig.Get().GetDefaultServer();

            if (server == null)
                throw new CmException(
                    "CANNOT_CONNECT_REPSERVER",
                    string.Empty);

            return server;
        }

        protected XmlOutputConfig GetXmlOutputConfig(CommandLineArguments cla)
        {
            // Null means no XML output was requested. --xml holds the output file, and --encoding
            // is passed to XmlOutputSerializer.GetEncoding even when absent.
            if (cla["--xml"] == null)
                return null;

            XmlOutputConfig result = new XmlOutputConfig();
            result.OutputFile = cla["--xml"];
            result.Encoding = Codice.Client.BaseCommands.XmlOutputSerializer.GetEncoding(cla["--encoding"]);
            return result;
        }

        #region ICommand Implementation
        public virtual string GetDescription(CommandLineArguments cla)
        {
            return DoGetDescription();
        }

        public virtual string GetUsage(CommandLineArguments cla)
        {
            return DoGetDescription() + DoGetUsage();
        }

        public virtual string GetHelp(CommandLineArguments cla)
        {
            return DoGetDescription() + DoGetUsage() + DoGetHelp();
        }
        #endregion

        protected IBaseCommands BuildBaseCommands()
        {
            IBaseCommands result = new Client.BaseCommands.BaseCommandsImpl();

            // The base commands report through this command, so their output follows this
            // command's printer and machine-readable settings.
            result.SetNotifier(this);

            return result;
        }

        protected IConsolePrinter GetConsolePrinter()
        {
            // Created lazily, so every output helper works even if SetConsolePrinter was never
            // called.
            if (mConsolePrinter == null)
                mConsolePrinter = new ShellConsolePrinter();

            return mConsolePrinter;
        }

        protected IConsoleReader GetConsoleReader()
        {
            // Created lazily from ReadersFactory when no reader was set or copied.
            if (mConsoleReader == null)
                mConsoleReader = ReadersFactory.GetConsoleReader(null);

            return mConsoleReader;
        }

        protected IUnityOrgResolver UnityOrgResolver
        {
            get
            {
                // Read from the shared connection on every access rather than cached.
                return CmConnection.Get().UnityOrgResolver;
            }
        }

        /// <summary>
        /// Machine-readable defaults: off, empty line start and end, and a single space between
        /// fields.
        /// </summary>
        protected bool mbMachineReadable = false;
        protected string mStartLineSeparator = string.Empty;
        protected string mEndLineSeparator = string.Empty;
        protected string mFieldSeparator = " ";

        IConsolePrinter mConsolePrinter = null;
        Client.Common.IConsoleReader mConsoleReader = null;
    }
}
