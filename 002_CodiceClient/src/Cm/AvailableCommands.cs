/*
 * Builds the help text that lists visible commands grouped by category. GetAvailableCommands first
 * filters the command map down to the requested categories so it can compute shared column widths.
 * It then walks the five categories in a fixed order and, for each requested one, filters again,
 * prints a localized header, and prints one row per command. Each row pads the long and short
 * names to the shared widths and wraps the description into whatever remains of an 80-column line.
 * Commands are deduplicated and sorted by long name before printing.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.Client.Cm.Commands;

namespace Codice.Client.Cm
{
    /// <summary>
    /// Class that returns the available commands.
    /// </summary>
    internal static class AvailableCommands
    {
        /// <summary>
        /// Used in the help command and to run the command "cm" without parameters.
        /// The commands that are flagged with "isVisible" will be displayed.
        /// </summary>
        ///
        /// <param name="allCommands">
        /// This parameter comes from the command line.
        /// </param>
        /// <param name="types">
        /// We get this parameter from the arguments that come with the cli you are using.
        /// </param>
        /// <returns>
        /// A string with all information.
        /// </returns>
        internal static string GetAvailableCommands(
            Dictionary<string, CommandWithName> allCommands,
            CommandType types)
        {
            StringBuilder builder = new StringBuilder();

            // Widths come from every requested category together, so all sections share the same
            // column positions instead of each section sizing its own columns.
            List<CommandWithName> commands = GetCommandsByType(allCommands, types);

            int maxLongName = 0;
            int maxShortName = 0;
            // Both maxima start at zero, and GetMaxCommandLengths only ever raises them.
            GetMaxCommandLengths(ref maxLongName, ref maxShortName, commands);

            // Sections always come out in this order, whatever the bit order inside types. For
            // example, Essential|Security prints the Essential section and then the Security
            // section.
            if (ContainsFlag(types, CommandType.Essential))
                PrintCommandsByType(builder, allCommands, CommandType.Essential, maxLongName, maxShortName);

            if (ContainsFlag(types, CommandType.Additional))
                PrintCommandsByType(builder, allCommands, CommandType.Additional, maxLongName, maxShortName);

            if (ContainsFlag(types, CommandType.Administrative))
                PrintCommandsByType(builder, allCommands, CommandType.Administrative, maxLongName, maxShortName);

            if (ContainsFlag(types, CommandType.Security))
                PrintCommandsByType(builder, allCommands, CommandType.Security, maxLongName, maxShortName);

            if (ContainsFlag(types, CommandType.Automation))
                PrintCommandsByType(builder, allCommands, CommandType.Automation, maxLongName, maxShortName);

            // The hint about other command types is added only when the caller asked for less than
            // CommandType.All.
            if (types != CommandType.All)
                builder.AppendLine(CmLocalization.GetString(
                    CmLocalization.Name.CmdListCommandsCommandTypes));

            builder.AppendLine(CmLocalization.GetString(
                CmLocalization.Name.CmdListCommandsEnd));

            return builder.ToString();
        }

        static void PrintCommandsByType(
            StringBuilder builder,
            Dictionary<string, CommandWithName> allCommands,
            CommandType commandType,
            int maxLongName,
            int maxShortName)
        {
            // The list is filtered again here for this single category, while the widths passed in
            // come from the caller's wider set, so they are large enough for this subset.
            List<CommandWithName> commands = GetCommandsByType(allCommands, commandType);
            PrintHeader(builder, commandType, maxLongName, maxShortName);
            PrintCommands(builder, commands, maxLongName, maxShortName);
        }

        static List<CommandWithName> GetCommandsByType(
            Dictionary<string, CommandWithName> allCommands, CommandType types)
        {
            List<CommandWithName> commands = new List<CommandWithName>();
            foreach (CommandWithName command in allCommands.Values)
            {
                // Hidden commands are left out of both the width calculation and the printed rows.
                if (!command.IsVisible)
                    continue;

                // to make sure that aliases don't create duplicities...
                if (commands.Contains(command))
                    continue;

                // A command passes only if every bit of its own CommandType is set in types. For
                // example, with types = Essential|Security, a Security command passes and an
                // Additional command does not.
                if (!ContainsFlag(types, command.CommandType))
                    continue;

                commands.Add(command);
            }

            // The sort is by long name only, so the output order doesn't depend on the
            // dictionary's enumeration order.
            commands.Sort(new CommandComparer());
            return commands;
        }

        /// <summary>
        /// To check if the command is the requested type.
        /// </summary>
        ///
        /// <param name="types">
        /// All command types except CommandType.None.
        /// </param>
        /// <param name="commandType">
        /// Essential, Additional, Administrative, Security, Automation.
        /// </param>
        /// <returns>
        /// True or False.
        /// </returns>
        static bool ContainsFlag(CommandType types, CommandType commandType)
        {
            // This requires all bits of commandType to be present in types, not just some overlap.
            return (types & commandType) == commandType;
        }

        static void PrintHeader(StringBuilder builder, CommandType type, int maxLongName, int maxShortName)
        {
            string header = GetHeaderString(type);
            // An empty header skips only the header block. PrintCommandsByType still prints the
            // rows afterwards.
            if (String.IsNullOrEmpty(header))
                return;

            // The format string adds a blank line before and after the title, and AppendLine adds
            // one more line break.
            builder.AppendLine(string.Format("\n{0}\n", header));

            // The column titles use the same padding and three-space gaps as the rows so that they
            // line up.
            String commandsHeader = string.Format("{0}   {1}   {2}",
                Pretty(CmLocalization.GetString(CmLocalization.Name.LongName), maxLongName),
                Pretty(CmLocalization.GetString(CmLocalization.Name.ShortName), maxShortName),
                CmLocalization.GetString(CmLocalization.Name.Description));
            builder.AppendLine(commandsHeader);

            // The separator is HEADER_WIDTH dashes, which is the same width used to wrap
            // descriptions.
            builder.AppendLine(new string('-', HEADER_WIDTH));
        }

        static string GetHeaderString(CommandType type)
        {
            switch (type)
            {
                case CommandType.Essential:
                    return CmLocalization.GetString(
                        CmLocalization.Name.CmdListCommandsEssentialHeader);

                case CommandType.Additional:
                    return CmLocalization.GetString(
                        CmLocalization.Name.CmdListCommandsAdditionalHeader);

                case CommandType.Administrative:
                    return CmLocalization.GetString(
                        CmLocalization.Name.CmdListCommandsAdministrativeHeader);

                case CommandType.Security:
                    return CmLocalization.GetString(
                        CmLocalization.Name.CmdListCommandsSecurityHeader);

                case CommandType.Automation:
                    return CmLocalization.GetString(
                        CmLocalization.Name.CmdListCommandsAutomationHeader);
            }

            // Combined flag values and any other value fall through to here.
            return String.Empty;
        }

        static void PrintCommands(
            StringBuilder builder,
            List<CommandWithName> commands,
            int maxLongName,
            int maxShortName)
        {
            // For example, with maxLongName 12 and maxShortName 5, the name columns take 12+3+5+3
            // = 23 characters, which leaves 80-23 = 57 for the description.
            int commandsWidth = maxLongName + 3 + maxShortName + 3;
            int remainingDescription = HEADER_WIDTH - commandsWidth;

            foreach (CommandWithName command in commands)
            {
                string longPretty = Pretty(command.LongCommandName, maxLongName);
                string shortPretty = Pretty(command.ShortCommandName, maxShortName);
                builder.AppendFormat("{0}   {1}   ", longPretty, shortPretty);

                String description = command.Command.GetDescription(null);
                List<string> lines = SplitInLines(description, remainingDescription);

                if (lines.Count > 0)
                {
                    builder.AppendLine(lines[0]);
                    // Continuation lines are indented by commandsWidth spaces so the wrapped text
                    // stays in the description column.
                    for (int i = 1; i < lines.Count; i++)
                        builder.Append(' ', commandsWidth).AppendLine(lines[i]);
                }
            }
        }

        static string Pretty(string command, int width)
        {
            // Pads on the right with spaces. For example, "add" at width 6 becomes "add" followed
            // by three spaces.
            string spaces = new string(' ', width - command.Length);
            return command + spaces;
        }

        static void GetMaxCommandLengths(ref int maxLongName, ref int maxShortName, List<CommandWithName> commands)
        {
            foreach (CommandWithName command in commands)
            {
                if (command.LongCommandName.Length > maxLongName)
                {
                    maxLongName = command.LongCommandName.Length;
                }

                if (command.ShortCommandName.Length > maxShortName)
                {
                    maxShortName = command.ShortCommandName.Length;
                }
            }

            // The localized short-name column title is also measured, so the header cell is never
            // narrower than its title.
            var shortName = CmLocalization.GetString(CmLocalization.Name.ShortName);
            if(shortName.Length > maxShortName)
                maxShortName = shortName.Length;
        }

        /// <summary>
        /// Splits text at spaces into pieces of at most len characters. Trace for "aaa bbb ccc"
        /// with len 5: from pos 0 the last space within 5 chars is at index 3, so "aaa" is taken
        /// and pos becomes 4. Next, "bbb" is cut at the space at index 7 and pos becomes 8. Then
        /// the remaining 3 characters fit, so "ccc" is taken.
        /// </summary>
        static List<String> SplitInLines(string input, int len)
        {
            List<String> splittedResult = new List<String>();

            // Text shorter than len, including the empty string, is returned as a single line.
            if (input.Length < len)
            {
                splittedResult.Add(input);
                return splittedResult;
            }

            int pos = 0;
            while (pos < input.Length)
            {
                int lengthToAnalyze = len;
                int lastSpace = pos;

                // The rest of the text fits, so lastSpace is set just past its end and the cut
                // below takes the whole remainder.
                if (pos + len >= input.Length)
                {
                    lengthToAnalyze = input.Length - pos;
                    lastSpace = pos + lengthToAnalyze;
                }
                else
                {
                    // This keeps the position of the last space among the next len characters. If
                    // there is no space, lastSpace stays at pos.
                    for (int i = 0; i < lengthToAnalyze; i++)
                    {
                        if (input[pos + i] == ' ')
                            lastSpace = pos + i;
                    }
                }

                bool endsByEmptySpace = lastSpace == (pos + lengthToAnalyze - 1);
                bool nextIsEmptySpace = false;
                if (pos + lengthToAnalyze < input.Length)
                    nextIsEmptySpace = input[pos + lengthToAnalyze] == ' ';

                // If the full-length chunk ends on a space, or the character right after it is a
                // space, the cut happens at full length. In the second case the following space is
                // skipped.
                if (endsByEmptySpace || nextIsEmptySpace)
                {
                    splittedResult.Add(input.Substring(pos, lengthToAnalyze));
                    if (endsByEmptySpace)
                        pos += lengthToAnalyze;
                    else if (nextIsEmptySpace)
                        pos += lengthToAnalyze + 1;
                }
                else
                {
                    // Otherwise the cut is at the last space found, and the next line starts just
                    // after that space.
                    splittedResult.Add(input.Substring(pos, lastSpace - pos));
                    pos = lastSpace + 1;
                }
            }

            return splittedResult;
        }

        /// <summary>
        /// This is the total line width used both for the separator and for wrapping descriptions.
        /// </summary>
        static int HEADER_WIDTH = 80;
    }

    /// <summary>
    /// Command list comparator used in the help method, and method used within the get commands.
    /// </summary>
    class CommandComparer : IComparer<CommandWithName>
    {
        /// <summary>
        /// Compares two objects and returns a value indicating whether one is less than, equal to, or greater
        /// than the other.
        /// </summary>
        /// <param name="x"> to be compared. </param>
        /// <param name="y"> to be compared. </param>
        /// <returns> "0" if both are equal, "-1" if the first object is less than the second object,
        /// "1" if the first object is greater than the second object. </returns>
        public int Compare(CommandWithName x, CommandWithName y)
        {
            // Orders by long name using string.CompareTo, which applies the current culture's
            // comparison. Short names play no part in the order.
            return x.LongCommandName.CompareTo(y.LongCommandName);
        }
    }
}
