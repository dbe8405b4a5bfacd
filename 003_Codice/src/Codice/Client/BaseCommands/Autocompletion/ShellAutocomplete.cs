/*
 * Parses the arguments of the autocomplete command, then either hands install or uninstall to
 * ShellInstall or prints command-name suggestions for the partial line a shell passes in. Handle
 * drives the flow: ShellAutocompleteArgs.Parse classifies the arguments, DetermineShell picks the
 * shell, and GetAutocompletions filters the AvailableCommands table by the first word after "cm".
 * Only the command word itself is completed; once a space follows it, nothing is suggested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Autocompletion
{
    public class ShellAutocompleteArgs
    {
        public enum Action
        {
            Install,
            Uninstall,
            Autocomplete,
            NotValid
        }

        /// <summary>
        /// A single shared instance stands for every parse failure, and Handle detects failure by
        /// comparing against this exact instance.
        /// </summary>
        public static readonly ShellAutocompleteArgs NOT_VALID = new ShellAutocompleteArgs(
            Action.NotValid, string.Empty, CURSOR_POSITION_NOT_USED);
        public readonly Action Subcommand;
        public readonly string ShellLine;
        public readonly int CursorPosition;

        const int CURSOR_POSITION_NOT_USED = -1;
        const string INSTALL_SUBCOMMAND = "install";
        const string UNINSTALL_SUBCOMMAND = "uninstall";

        const string LINE_ARG = "--line";
        const string POSITION_ARG = "--position";

        private ShellAutocompleteArgs(Action subcommand, string shellLine, int caretPosition)
        {
            Subcommand = subcommand;
            ShellLine = shellLine;
            CursorPosition = caretPosition;
        }

        public static ShellAutocompleteArgs Parse(string[] args)
        {
            // A single argument can only be install or uninstall. Any other count, including zero,
            // goes to TryBuildAutocomplete, which returns NOT_VALID when no line or position is
            // found.
            if (args.Length == 1)
            {
                if (args[0] == INSTALL_SUBCOMMAND)
                    return BuildInstall();
                
                if (args[0] == UNINSTALL_SUBCOMMAND)
                    return BuildUninstall();

                return NOT_VALID;
            }

            return TryBuildAutocomplete(args);
        }

        static ShellAutocompleteArgs BuildInstall()
        {
            return new ShellAutocompleteArgs(Action.Install, string.Empty, CURSOR_POSITION_NOT_USED);
        }

        static ShellAutocompleteArgs BuildUninstall()
        {
            return new ShellAutocompleteArgs(Action.Uninstall, string.Empty, CURSOR_POSITION_NOT_USED);
        }

        static ShellAutocompleteArgs TryBuildAutocomplete(string[] args)
        {
            string shellLine = string.Empty;
            string caretPos = string.Empty;

            // The flags may come in any order, unrecognised tokens are skipped, and a repeated
            // flag keeps its last value. For example, ["--line", "cm ch", "--position", "5"] gives
            // the line "cm ch" with cursor 5.
            for (int idx = 0; idx < args.Length; idx++)
            {
                if (args[idx] == LINE_ARG)
                    shellLine = args[++idx];
                else if (args[idx] == POSITION_ARG)
                    caretPos = args[++idx];
            }

            // An empty line or position makes the request invalid, and so does a position that is
            // not an integer.
            if (string.IsNullOrEmpty(shellLine) || string.IsNullOrEmpty(caretPos))
                return NOT_VALID;

            int intCaretPos;
            if (!int.TryParse(caretPos, out intCaretPos))
                return NOT_VALID;

            return new ShellAutocompleteArgs(Action.Autocomplete, shellLine, intCaretPos);
        }
    }

    public static class ShellAutocompletion
    {
        public enum ShellId
        {
            Bash,
            PowerShell,
            Unknown
        }

        public static int Handle(string[] shellArgs)
        {
            ShellAutocompleteArgs autocompArgs = ShellAutocompleteArgs.Parse(shellArgs);
            if (autocompArgs == null || autocompArgs == ShellAutocompleteArgs.NOT_VALID)
            {
                Console.WriteLine(CmHelpLocalization.GetString("CMD_USAGE_AUTOCOMPLETE"));
                return 1;
            }

            // The shell is looked up for autocomplete requests too, because it decides how
            // ReturnAutocompletions prints the list.
            ShellId shellId = DetermineShell.Determine();
            if (autocompArgs.Subcommand == ShellAutocompleteArgs.Action.Install)
                return ShellInstall.Install(shellId);

            if (autocompArgs.Subcommand == ShellAutocompleteArgs.Action.Uninstall)
                return ShellInstall.Uninstall(shellId);

            string[] autocompletions = GetAutocompletions(
                autocompArgs.ShellLine, autocompArgs.CursorPosition).ToArray();

            ReturnAutocompletions(shellId, autocompletions);
            return 0;
        }

        public static List<string> GetAutocompletions(string line, int caretPosition)
        {
            // Only the text before the cursor counts, so characters after it never change the
            // suggestions.
            string lineTillCaret = line.Substring(0, caretPosition);

            // A trailing space after at least one word means the command word is finished, so no
            // arguments are offered. For "cm " the only word, "cm", is stripped, the count is
            // zero, and every command name is listed.
            if (lineTillCaret[lineTillCaret.Length - 1] == ' ' && GetWords(lineTillCaret).Length > 0)
                return new List<string>(0);

            string[] words = GetWords(lineTillCaret);
            // Two or more words also mean the cursor is past the command word. With "cm che", the
            // single word "che" matches checkin, checkout, checkconnection, checkdatabase and
            // checkselectorsyntax, in table order.
            if (words.Length > 1)
                return new List<string>(0);

            List<CommandDefinition> commands = AvailableCommands.Get();

            if (words.Length == 0)
                return GetAutocompletionForAll(commands);

            return GetAutocompletionFor(words[0], commands);
        }
        
        public static void ReturnAutocompletions(ShellId shellId, string[] autocompletions)
        {
            // Both branches print one suggestion per line. They differ only for an empty array:
            // the Bash branch still writes one blank line, while the other writes nothing.
            if (shellId == ShellId.Bash)
            {
                Console.WriteLine(string.Join(Environment.NewLine, autocompletions));
                return;
            }

            foreach (string word in autocompletions)
            {
                Console.WriteLine(word);
            }
        }

        static string[] GetWords(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0)
                return words;
            
            // A first word that begins with "cm" is treated as the program name and dropped, and
            // the remaining words move down by one.
            if (!words[0].StartsWith("cm"))
                return words;

            string[] wordsMinusCm = new string[words.Length - 1];
            for (int idx = 1; idx < words.Length; idx++)
            {
                wordsMinusCm[idx - 1] = words[idx];
            }

            return wordsMinusCm;
        }

        static List<string> GetAutocompletionForAll(List<CommandDefinition> commands)
        {
            var commandsToAutocomplete = new List<string>();
            foreach (CommandDefinition command in commands)
                commandsToAutocomplete.Add(command.Name);

            return commandsToAutocomplete;
        }

        static List<string> GetAutocompletionFor(string cmdBeginning, List<CommandDefinition> commands)
        {
            var commandsToAutocomplete = new List<string>();
            foreach (CommandDefinition command in commands)
            {
                if (command.Name.StartsWith(cmdBeginning))
                {
                    commandsToAutocomplete.Add(command.Name);
                    continue;
                }

                if (command.ShortName.StartsWith(cmdBeginning))
                    commandsToAutocomplete.Add(command.ShortName);
            }

            return commandsToAutocomplete;
        }
    }
    /// <summary>
    /// Pairs a command name with its alias. ShortName is an empty string, never null, when only a
    /// name is given, so calling StartsWith on it needs no null check.
    /// </summary>
    class CommandDefinition
    {
        internal readonly string Name;
        internal readonly string ShortName;

        internal CommandDefinition(string name)
            : this(name, string.Empty)
        {
        }

        internal CommandDefinition(string name, string shortName)
        {
            Name = name;
            ShortName = shortName;
        }
    }
}
