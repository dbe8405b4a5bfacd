/*
 * Runs one configured trigger, either as a web trigger sent through an IWebTriggerClient or as a
 * local process started by NetProcess. A textual prefix on the trigger path selects the kind:
 * "webtrigger" and its typed variants, "internaltrigger " for regular triggers allowed on the
 * mixed cloud mode, or none for a plain command line. Command lines are split into executable and
 * arguments, @-variables are substituted, slashes are made platform-specific and arguments are
 * requoted before the process starts. Failures surface as before- or after-trigger exceptions
 * depending on the event type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Triggers
{
    public static class TriggerProcess
    {
        public static void ExecuteTrigger(
            EnumTriggerEventType eventtype,
            TriggerInfo trigger,
            object rawInput,
            List<string> input,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            bool bFailOnMissing,
            int timeoutMilliseconds,
            TriggerRunner.RunBy runBy,
            IGetWebTriggerClient getWebTriggerClient,
            HumanReadableMessage humanReadableMessage)
        {
            // Web triggers are handled first, so the cloud restrictions below never apply to them.
            if (IsWebTrigger(trigger.Path))
            {
                ExecuteWebTrigger(eventtype, trigger, rawInput, input, environmentVariables, plasticVariables, getWebTriggerClient, humanReadableMessage);
                return;
            }

            // A pure cloud server rejects every non-web trigger; the mixed cloud mode accepts only
            // paths with the internaltrigger prefix.
            if (runBy == TriggerRunner.RunBy.CloudServer ||
                (runBy == TriggerRunner.RunBy.CloudServerWithRegularTriggers &&
                !IsRegularTriggerForCloud(trigger.Path)))
                throw new Exception("Cloud server can only run webtriggers");

            string executableAndArgsPath = trigger.Path;

            if (IsRegularTriggerForCloud(executableAndArgsPath))
                executableAndArgsPath = GetCleanInternalCloudTriggerPath(executableAndArgsPath);

            // Example: internaltrigger /opt/hook.sh '@item' loses its prefix above, then splits
            // into executable /opt/hook.sh and one argument "@item", now wrapped in double quotes.
            TriggerCommand cmd = ParseCommandArguments(executableAndArgsPath);

            // ThrowCmTriggerException always throws, so an empty executable never reaches the
            // variable step.
            if (string.IsNullOrEmpty(cmd.Executable))
                ThrowCmTriggerException(eventtype, trigger, "ERROR_TRIGGER_EXCEPTION", string.Empty);

            cmd = SolveAndEscapeVariablesForArguments(cmd, plasticVariables);

            NetProcess.Result result = NetProcess.Execute(
                cmd.Executable, cmd.GetArgumentsString(), trigger, input, environmentVariables,
                bFailOnMissing, timeoutMilliseconds);

            // A process that did not run ends here without an error; a nonzero exit code throws
            // with the process output as detail.
            if (!result.ProcessRan)
                return;

            if (result.ExitCode == 0)
                return;

            ThrowCmTriggerException(eventtype, trigger, "ERROR_TRIGGER_RESULT", result.Output);
        }

        /// <summary>
        /// Strips a typed prefix, checking the typed ones before the untyped one; any other path
        /// loses its first WEB_TRIGGER_PREFIX.Length characters whatever they are.
        /// GetUriWithoutPrefix follows the same rules.
        /// </summary>
        public static string ExtractPayload(string triggerPath)
        {
            if (IsSlackWebTrigger(triggerPath))
                return triggerPath.Substring(SLACK_WEB_TRIGGER_PREFIX.Length);

            if (IsDiscordWebTrigger(triggerPath))
                return triggerPath.Substring(DISCORD_WEB_TRIGGER_PREFIX.Length);

            if (IsEmailWebTrigger(triggerPath))
                return triggerPath.Substring(EMAIL_WEB_TRIGGER_PREFIX.Length);

            return triggerPath.Substring(WEB_TRIGGER_PREFIX.Length);
        }

        public static bool IsWebTrigger(string triggerPath)
        {
            // The trailing space is trimmed so that "webtrigger" also matches the typed forms such
            // as "webtrigger-slack ", ignoring case.
            return !string.IsNullOrEmpty(triggerPath) &&
                triggerPath.StartsWith(WEB_TRIGGER_PREFIX.TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUntypedWebTrigger(string triggerPath)
        {
            // Keeps the space, so only the plain "webtrigger " form matches, not the typed ones.
            return !string.IsNullOrEmpty(triggerPath) &&
                triggerPath.StartsWith(WEB_TRIGGER_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSlackWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                triggerPath.StartsWith(SLACK_WEB_TRIGGER_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDiscordWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                triggerPath.StartsWith(DISCORD_WEB_TRIGGER_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEmailWebTrigger(string triggerPath)
        {
            return triggerPath.StartsWith(EMAIL_WEB_TRIGGER_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsRegularTriggerForCloud(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                triggerPath.StartsWith(REGULAR_TRIGGER_IN_CLOUD_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsValidURI(string uri)
        {
            // Valid means a web-trigger prefix followed by text that parses as an absolute URI; a
            // relative path after the prefix fails.
            if (!IsWebTrigger(uri))
                return false;

            Uri uriResult;
            return Uri.TryCreate(
                GetUriWithoutPrefix(uri), UriKind.Absolute, out uriResult);
        }

        public static string GetUriWithoutPrefix(string triggerPath)
        {
            if (IsSlackWebTrigger(triggerPath))
                return triggerPath.Substring(SLACK_WEB_TRIGGER_PREFIX.Length);

            if (IsDiscordWebTrigger(triggerPath))
                return triggerPath.Substring(DISCORD_WEB_TRIGGER_PREFIX.Length);

            if (IsEmailWebTrigger(triggerPath))
                return triggerPath.Substring(EMAIL_WEB_TRIGGER_PREFIX.Length);

            return triggerPath.Substring(WEB_TRIGGER_PREFIX.Length);
        }

        public static string GetCleanInternalCloudTriggerPath(string triggerPath)
        {
            return triggerPath.Substring(REGULAR_TRIGGER_IN_CLOUD_PREFIX.Length);
        }

        static bool IsLegacyUbaWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                triggerPath.StartsWith(LEGACY_UBA_WEB_TRIGGER_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        static void ExecuteWebTrigger(
            EnumTriggerEventType eventtype,
            TriggerInfo trigger,
            object rawInput,
            List<string> input,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            IGetWebTriggerClient getWebTriggerClient,
            HumanReadableMessage humanReadableMessage)
        {
            // Start tick for the duration logged in finally; legacy UBA triggers return before the
            // try, so they are neither run nor logged.
            int start = Environment.TickCount;

            if (IsLegacyUbaWebTrigger(trigger.Path))
                return;

            // @-variables are substituted into the stripped URI, so a variable named repname
            // replaces "@repname" in it.
            string uri = ReplaceVariables(GetUriWithoutPrefix(trigger.Path), plasticVariables);

            try
            {
                // The full path, prefix included, is passed to pick the client, while the client
                // itself receives only the stripped URI.
                IWebTriggerClient client = getWebTriggerClient.Get(trigger.Path);
                client.ExecuteTrigger(uri,
                    environmentVariables, plasticVariables, rawInput, input, humanReadableMessage);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to run webtrigger {0} {1}-{2} [{3}]: {4}",
                    trigger.Name, eventtype, trigger.Type, trigger.Path, e.Message);

                // Any client failure, including a Slack non-success status, is logged and rethrown
                // as a trigger exception carrying the original message.
                ThrowCmTriggerException(eventtype, trigger, "ERROR_TRIGGER_RESULT", e.Message);
            }
            finally
            {
                mLog.InfoFormat("ExecuteWebTrigger: {0}-{1}. name:{2}. path:{3}. Took: {4} ms",
                    eventtype, trigger.Type, trigger.Name, trigger.Path, Environment.TickCount - start);
            }
        }

        static void ThrowCmTriggerException(
            EnumTriggerEventType eventtype,
            TriggerInfo trigger,
            string messageKey,
            string output)
        {
            // Before-events throw CmBeforeTriggerException and every other event type throws
            // CmAfterTriggerException, so this method never returns normally.
            if (eventtype == EnumTriggerEventType.before)
                throw new CmBeforeTriggerException(messageKey,
                    trigger.EventType.ToString(), trigger.Type.ToString(), trigger.Name, output);

            throw new CmAfterTriggerException(messageKey,
                    trigger.EventType.ToString(), trigger.Type.ToString(), trigger.Name, output);
        }

        public static TriggerCommand SolveAndEscapeVariablesForArguments(
            TriggerCommand cmd, Dictionary<string, string> plasticVariables)
        {
            // With no variables the command is returned as parsed, with no substitution, no
            // separator conversion and no requoting.
            if (plasticVariables == null || plasticVariables.Count == 0)
                return cmd;

            string executable = ReplaceVariables(cmd.Executable, plasticVariables);
            executable = GetPlatformSpecificString(executable);

            // This is the array held by cmd, so arguments are rewritten in place and shared with
            // the returned command.
            string[] args = cmd.Arguments;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                // Surrounding double quotes are removed first, so a substituted value is quoted
                // again only if it needs it.
                if (arg.Length > 1 && IsQuotedBy(arg, DOUBLE_QUOTE_SEPARATOR))
                    arg = arg.Substring(1, arg.Length - 2);

                arg = ReplaceVariables(arg, plasticVariables);
                arg = GetPlatformSpecificString(arg);

                // Example: "@msg" with msg = a b becomes a b, which contains whitespace and is
                // quoted back to "a b"; a value without spaces or double quotes stays bare.
                if (!NeedsQuotes(arg, DOUBLE_QUOTE_SEPARATOR))
                {
                    args[i] = arg;
                    continue;
                }

                args[i] = QuoteArgument(arg);
            }

            return new TriggerCommand(executable, args);
        }

        static string ReplaceVariables(
            string argument, Dictionary<string, string> plasticVariables)
        {
            // Text without @ cannot hold a variable, so it is returned as is.
            if (argument.IndexOf('@') < 0)
                return argument;

            string replaced_result = argument;

            foreach (KeyValuePair<string, string> pair in plasticVariables)
            {
                // Keys starting with _private are never substituted.
                if (pair.Key.StartsWith(PRIVATE_VARIABLE_PREFIX))
                    continue;

                // This is plain text replacement in dictionary order, so if keys a and ab both
                // exist and a comes first, "@ab" becomes the value of a followed by b.
                replaced_result = replaced_result.Replace("@" + pair.Key, pair.Value);
            }

            return replaced_result;
        }

        public static TriggerCommand ParseCommandArguments(string commandLine)
        {
            char[] asChars = commandLine.ToCharArray();
            bool inSingleQuote = false;
            bool inDoubleQuote = false;

            // Unquoted spaces become newline markers so the split below keeps quoted spans
            // together; each quote kind toggles its own flag, only spaces separate tokens, and
            // repeated spaces leave no empty tokens.
            for (int i = 0; i < asChars.Length; i++)
            {
                if (asChars[i] == DOUBLE_QUOTE_SEPARATOR) inDoubleQuote = !inDoubleQuote;
                if (asChars[i] == SINGLE_QUOTE_SEPARATOR) inSingleQuote = !inSingleQuote;
                if (!inDoubleQuote && !inSingleQuote && asChars[i] == WHITESPACE_SEPARATOR)
                    asChars[i] = '\n';
            }

            string[] args = new string(asChars).Split(
                new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            UnifyEscapeQuotationAndPlatformSpecifics(args);

            // Only the executable loses its double quotes here, so "C:\My Tools\run.exe" -v gives
            // executable C:\My Tools\run.exe; quoted arguments keep theirs for
            // SolveAndEscapeVariablesForArguments.
            if (IsQuotedBy(args[0], DOUBLE_QUOTE_SEPARATOR))
                args[0] = args[0].Substring(1, args[0].Length - 2);

            return new TriggerCommand(
                args[0], args.Skip(1).ToArray());
        }

        /// <summary>
        /// Rewrites each token wrapped in single quotes into the double-quoted form and converts
        /// its slashes, so 'a/b c' becomes "a/b c" with the local separator; other tokens are left
        /// unchanged.
        /// </summary>
        static void UnifyEscapeQuotationAndPlatformSpecifics(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (!IsQuotedBy(arg, SINGLE_QUOTE_SEPARATOR))
                    continue;

                char[] asChars = arg.ToCharArray();
                asChars[0] = DOUBLE_QUOTE_SEPARATOR;
                asChars[asChars.Length - 1] = DOUBLE_QUOTE_SEPARATOR;

                args[i] = GetPlatformSpecificString(new string(asChars));
            }
        }

        /// <summary>
        /// Compares only the first and last characters, so it needs a non-empty string, and a
        /// one-character token counts as quoted by itself.
        /// </summary>
        static bool IsQuotedBy(string arg, char quoteSymbol)
        {
            return arg[0] == quoteSymbol && arg[arg.Length - 1] == quoteSymbol;
        }

        static bool NeedsQuotes(string arg, char quoteSymbol)
        {
            // An empty argument is quoted so it survives as "" instead of vanishing from the
            // joined command line.
            if (arg.Length == 0)
                return true;

            foreach (char c in arg)
            {
                if (c == quoteSymbol || char.IsWhiteSpace(c))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the usual Windows command-line escaping: backslashes before a quote are doubled and
        /// the quote is escaped, trailing backslashes are doubled before the closing quote, and
        /// other backslashes stay single. For example, a"b\ becomes "a\"b\\".
        /// </summary>
        static string QuoteArgument(string arg)
        {
            StringBuilder sb = new StringBuilder(arg.Length + 2);
            sb.Append(DOUBLE_QUOTE_SEPARATOR);

            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == DOUBLE_QUOTE_SEPARATOR)
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);

                sb.Append(c);
                backslashes = 0;
            }

            sb.Append('\\', backslashes * 2);
            sb.Append(DOUBLE_QUOTE_SEPARATOR);
            return sb.ToString();
        }

        public static string GetPlatformSpecificString(string path)
        {
            // Absolute URIs are left alone so their slashes survive; anything else has both / and
            // \ turned into the local separator, so C:\tools\x.exe becomes C:/tools/x.exe on
            // Linux.
            if (Uri.IsWellFormedUriString(path, UriKind.Absolute))
                return path;

            return path.Replace('/', System.IO.Path.DirectorySeparatorChar)
                .Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        public class TriggerCommand
        {
            public readonly string Executable;
            public readonly string[] Arguments;

            internal TriggerCommand(string executable, string[] arguments)
            {
                Executable = executable;
                Arguments = arguments;
            }

            public string GetArgumentsString()
            {
                // Joins with single spaces; each argument has already been quoted where needed.
                return string.Join(WHITESPACE_SEPARATOR.ToString(), Arguments);
            }
        }

        /// <summary>
        /// Each prefix includes the trailing space before the payload, so a Substring by its Length
        /// removes that space too.
        /// </summary>
        internal const string WEB_TRIGGER_PREFIX = "webtrigger ";
        const string SLACK_WEB_TRIGGER_PREFIX = "webtrigger-slack ";
        const string DISCORD_WEB_TRIGGER_PREFIX = "webtrigger-discord ";
        const string EMAIL_WEB_TRIGGER_PREFIX = "webtrigger-email ";
        const string LEGACY_UBA_WEB_TRIGGER_PREFIX = "webtrigger-uba ";
        const string REGULAR_TRIGGER_IN_CLOUD_PREFIX = "internaltrigger ";

        internal const string PRIVATE_VARIABLE_PREFIX = "_private";

        const char DOUBLE_QUOTE_SEPARATOR = '"';
        const char SINGLE_QUOTE_SEPARATOR = '\'';
        const char WHITESPACE_SEPARATOR = ' ';

        static readonly ILog mLog = LogManager.GetLogger("TriggerProcess");
    }
}
