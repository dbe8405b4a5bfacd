/*
 * Groups the option names that several console commands accept. Each command builds its list of
 * valid options by calling the Add methods it needs, then passes that list to CheckCommandOptions.
 * Every Add appends to the caller's list through AddOptions and removes no duplicates; Update and
 * MergeEncoding, for example, both add --encoding. Some groups also expose option names as
 * constants, plus read helpers that turn an absent option into false or an empty string.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Merge;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    static class KnownCommandOptions
    {
        /// <summary>
        /// AddRange appends in argument order and keeps any names the list already holds.
        /// </summary>
        static void AddOptions(List<string> options, params string[] newOptions)
        {
            options.AddRange(newOptions);
        }

        internal static class Common
        {
            public static void Add(List<string> options)
            {
                // Several options are listed in both single- and double-dash spellings, and a bare
                // "-" is accepted as well.
                KnownCommandOptions.AddOptions(options,
                    "-wks",
                    "--server",
                    "-path",
                    "-",
                    "-c",
                    "-m",
                    "-clientconf",
                    "--clientconf",
                    "--tokensconf",
                    "--cloudregionsconf",
                    "--unityorgsconf",
                    "-cacheserver",
                    "--cacheserver",
                    "-commentsfile",
                    "--commentsfile",
                    "--nolog",
                    "--stderr",
                    "--encryptmethod",
                    "--encryptpassword",
                    "--encryptserver",
                    "--workingmode",
                    "--username",
                    "--password",
                    "--token");
            }
        }


        internal static class MachineReadable
        {
            public const string StartLineSeparatorOption = "--startlineseparator";
            public const string EndLineSeparatorOption = "--endlineseparator";
            public const string FieldSeparatorOption = "--fieldseparator";
            public const string MachineReadableOption = "--machinereadable";

            /// <summary>
            /// The commands shown that add these options read them with ReadMachineReadableOptions
            /// after CheckCommandOptions passes.
            /// </summary>
            public static void Add(List<string> options)
            {
                KnownCommandOptions.AddOptions(options,
                    StartLineSeparatorOption,
                    EndLineSeparatorOption,
                    FieldSeparatorOption,
                    MachineReadableOption);
            }
        }

        internal static class SkipInterative
        {
            public const string IgnoreChangesOption = "--ignorechanges";
            public const string NoInputOption = "--noinput";

            public static void Add(List<string> options)
            {
                KnownCommandOptions.AddOptions(options,
                    IgnoreChangesOption, NoInputOption);
            }


            /// <summary>
            /// Either option on its own is enough to return true.
            /// </summary>
            public static bool IsIgnoreQuestionsSet(CommandLineArguments cla)
            {
                return
                    cla[NoInputOption] != null ||
                    cla[IgnoreChangesOption] != null;
            }
        }

        internal static class MergeEncoding
        {
            public const string EncodingOption = "--encoding";
            public const string ResultEncoding = "--resultencoding";

            public static void Add(List<string> options)
            {
                KnownCommandOptions.AddOptions(options,
                    EncodingOption,
                    ResultEncoding);
            }

            /// <summary>
            /// An absent option sets the matching encoding to an empty string rather than null.
            /// </summary>
            internal static void Read(
                MergeResolutionOptions options,
                CommandLineArguments cla)
            {
                options.DefaultEncoding = cla[EncodingOption] ?? string.Empty;
                options.ResultEncoding = cla[ResultEncoding] ?? string.Empty;
            }
        }

        internal static class MergeComparison
        {
            internal const string ComparisonMethodOption = "--comparisonmethod";

            public static void Add(List<string> options)
            {
                KnownCommandOptions.AddOptions(options,
                    ComparisonMethodOption);
            }

            /// <summary>
            /// Returns an empty string when the comparison method option is absent.
            /// </summary>
            internal static string Read(CommandLineArguments cla)
            {
                return cla[ComparisonMethodOption] ?? string.Empty;
            }
        }

        internal static class Update
        {
            public static void Add(List<string> options)
            {
                KnownCommandOptions.AddOptions(options,
                    "--forced",
                    "--verbose",
                    "--forcedetailedprogress",
                    "--silent",
                    "--format",
                    "--stats",
                    "--recursewk",
                    "--override",
                    "--changeset",
                    "--cloaked",
                    "--fast",
                    "--dontmerge",
                    "--errorformat",
                    "--last",
                    "--xml",
                    "--encoding",
                    "--skipchangedcheck");
            }
        }

        /// <summary>
        /// Also appends every MovedMatching option, so a command that uses this group accepts the
        /// similarity settings too.
        /// </summary>
        internal static class ApplyLocalChanges
        {
            public static void Add(List<string> options)
            {
                KnownCommandOptions.AddOptions(options,
                    "--all",
                    "-a",
                    "--dependencies");

                KnownCommandOptions.MovedMatching.Add(options);
            }
        }

        internal static class MovedMatching
        {
            public static void Add(List<string> options)
            {
                // Both --percentofsimilarity and -p are listed, so either spelling passes
                // validation.
                KnownCommandOptions.AddOptions(options,
                    "--percentofsimilarity",
                    "-p",
                    "--txtsameext",
                    "--binanyext",
                    "--prefersamenamematch");
            }
        }
    }
}
