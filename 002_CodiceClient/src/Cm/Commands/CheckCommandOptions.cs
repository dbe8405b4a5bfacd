/*
 * Checks a command line's options against the command's own options plus the common ones. It
 * returns false with a localized message naming the first option that is not allowed.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal static class CheckCommandOptions
    {
        public static bool Check(
            CommandLineArguments cla, IEnumerable<string> expectedOptions, out string errorMessage)
        {
            // Expected names are lowercased invariantly, while options from the command line are
            // compared with a case-sensitive Contains exactly as they arrive.
            List<string> options = new List<string>();

            if (expectedOptions != null)
            {
                foreach (string option in expectedOptions)
                    options.Add(option.ToLowerInvariant());
            }

            // The common options are appended to the list, so a null expected list leaves only
            // those.
            KnownCommandOptions.Common.Add(options);

            foreach (string opt in (IEnumerable)cla.GetOptions())
            {
                if (options.Contains(opt))
                    continue;

                errorMessage = string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CommandUnknownOptionMessage),
                    cla.Command, opt);

                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// The new options are appended as given, with no lowercasing and no removal of duplicates.
        /// </summary>
        public static void AddOptions(List<string> options, params string[] newOptions)
        {
            options.AddRange(newOptions);
        }
    }
}
