/*
 * Parses a command line into a command name, options and positional arguments, then hands the
 * positional arguments out one at a time. Construction runs ParseArguments, which splits the
 * tokens into an option dictionary that rejects duplicates and two positional lists, the raw one
 * keeping empty tokens. The Read and Peek methods share one cursor over those lists. The first
 * ReadArgument or PeekArgument expands wildcards against the file system, and once the list is
 * used up the "-" option switches reading to standard input lines. A separate static step passes
 * connection and encryption options to the client configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Codice.Client.Common.Encryption;
using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Serialization.Replication;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class CommandLineArguments
    {
        /// <summary>
        /// Commands for which IsCommandThatRequiresClientConfigured returns false; the command name
        /// must match one of these exactly, case included.
        /// </summary>
        static readonly string[] NO_CONFIG_REQUIRED_COMMANDS = new string[] {
            "version",
            "location",
            "configure",
            "cfg",
            "help",
            // the tracker's own --user/--password, not a login to the repository server
            "issuetracker",
            "it"
        };

        /// <summary>
        /// A wildcard path split at its last directory separator into the directory to search and
        /// the name pattern to match inside it.
        /// </summary>
        public class WildcardArgument
        {
            public readonly string Directory;
            public readonly string Wildcard;

            public WildcardArgument(string directory, string wildcard)
            {
                Directory = directory;
                Wildcard = wildcard;
            }

            /// <summary>
            /// True only for a pattern that is exactly "*", in which case ExpandWildcardArgument
            /// turns recursion off.
            /// </summary>
            public bool IsUniversalMatch()
            {
                return Wildcard.Equals("*");
            }
        }

        public bool OpenedFromURL { get { return mbOpenedFromURL; } }

        /// <summary>
        /// Passes the connection options to ClientConfigurationArguments.TryProcess and applies
        /// encryption options only if that call succeeds; encryption validation errors are thrown,
        /// not returned through errorMessage.
        /// </summary>
        public static bool TryApplyClientConfigurationArguments(
            CommandLineArguments cla,
            out string errorMessage)
        {
            if (!ClientConfigurationArguments.TryProcess(
                    cla.GetClientConfValue(),
                    cla["--workingmode"],
                    cla["--username"],
                    cla["--password"],
                    cla["--token"],
                    cla.GetServerValue(),
                    cla.GetCacheServerValue(),
                    cla["--tokensconf"],
                    cla["--cloudregionsconf"],
                    cla["--unityorgsconf"],
                    out errorMessage))
                return false;

            errorMessage = string.Empty;

            ReadAndSetEncryptionSettings(cla);

            return true;
        }

        public static CommandLineArguments BuildForPlasticGui(string[] args)
        {
            // Parsing starts at index 0, so the command name token is also treated as an ordinary
            // argument.
            CommandLineArguments cla = new CommandLineArguments(args, 0);
            cla.mTranslatePlasticNetworkProtocolArguments = true;
            // The private constructor has already parsed once without URL translation, so the
            // options and comment are reset here; without the reset, every option would raise
            // DUPLICATED_ARG on the second pass.
            cla.mOptions = new StringDictionary();
            cla.mComment = string.Empty;
            cla.ParseArguments();
            return cla;
        }

        /// <summary>
        /// Starts parsing at index 1 because args[0] is always taken as the command name.
        /// </summary>
        public CommandLineArguments(string[] args)
            : this(args, 1, null)
        {
        }

        public CommandLineArguments(string[] args, int firstArgumentToProcess)
            : this(args, firstArgumentToProcess, null)
        {
        }

        public CommandLineArguments(string[] args, IConsoleReader standardInput)
            : this(args, 1, standardInput)
        {
        }

        /// <summary>
        /// Source of lines in pipe mode; the constructor falls back to the console reader when none
        /// is given.
        /// </summary>
        IConsoleReader mStandardInput;
        string[] mArguments;
        string mCommandName;
        /// <summary>
        /// Positional arguments left after options and comments are removed; replaced by the
        /// wildcard-expanded list on the first ReadArgument or PeekArgument.
        /// </summary>
        List<string> mIndependentArguments;
        /// <summary>
        /// Same tokens without wildcard expansion and with empty tokens kept, so
        /// PeekRemainingRawArguments can map the cursor back onto the original tokens.
        /// </summary>
        List<string> mRawIndependentArguments;

        /// <summary>
        /// Index in mArguments where parsing starts: 1 skips the command name, 0 includes it.
        /// </summary>
        int mFirstArgumentToProcess = 1;
        bool mbOpenedFromURL = false;

        // PARSING STATE
        int mCurrentArgument = 0;

        /// <summary>
        /// Value of the -m or -c option, which ParseArguments takes from the token that follows the
        /// flag.
        /// </summary>
        string mComment = string.Empty;
        /// <summary>
        /// Set once standard input gives an empty or null line; after that every read returns null.
        /// </summary>
        bool mArgumentEof = false;
        /// <summary>
        /// A line read from standard input by a peek, kept so the next read returns it instead of
        /// reading a new line.
        /// </summary>
        string mPeekedStandardInput = null;
        /// <summary>
        /// Cleared on the first Read or Peek so wildcard expansion runs at most once;
        /// DontExpandWildcards clears it in advance.
        /// </summary>
        bool mbExpandWilcards = true;
        bool mTranslatePlasticNetworkProtocolArguments = false;

        /// <summary>
        /// StringDictionary matches keys without regard to case, so "-R" and "-r" are one key and
        /// passing both raises DUPLICATED_ARG.
        /// </summary>
        StringDictionary mOptions = new StringDictionary();
        /// <summary>
        /// Each wildcard argument met during expansion, in order; GetWildCardArguments hands out a
        /// copy.
        /// </summary>
        List<WildcardArgument> mWildcardArguments = new List<WildcardArgument>();

        /// <summary>
        /// Parses at once so option lookups work right after construction; a "-path" value is
        /// passed to CurrentDirectory.Set, which GetWildCardArgument later reads for patterns that
        /// have no separator.
        /// </summary>
        CommandLineArguments(string[] args, int firstArgumentToProcess, IConsoleReader standardInput)
        {
            mFirstArgumentToProcess = firstArgumentToProcess;
            mArguments = args;
            ParseArguments();
            if (this["-path"] != null)
            {
                CurrentDirectory.Set(this["-path"]);
            }
            mStandardInput = standardInput;
            if (mStandardInput == null)
                mStandardInput = ReadersFactory.GetConsoleReader(null);
        }

        public string GetComment()
        {
            return mComment;
        }

        public System.Collections.ICollection GetOptions()
        {
            return mOptions.Keys;
        }

        public bool ContainsOption(string option)
        {
            return mOptions.ContainsKey(option);
        }

        /// <summary>
        /// The indexer returns null for a missing key, so this returns false only when the option
        /// is absent; an option given without a value gives true with an empty string.
        /// </summary>
        public bool TryGetOption(string option, out string value)
        {
            value = mOptions[option];
            return (value != null);
        }

        /// <summary>
        /// An empty or missing command name counts as needing configuration, as does any name not
        /// in NO_CONFIG_REQUIRED_COMMANDS.
        /// </summary>
        public bool IsCommandThatRequiresClientConfigured()
        {
            if (string.IsNullOrEmpty(Command))
                return true;

            foreach (string aCommand in NO_CONFIG_REQUIRED_COMMANDS)
            {
                if (Command.Equals(aCommand))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Options given without a value are stored as empty strings, so a bare "-r" counts as set.
        /// </summary>
        public bool IsRecursive()
        {
            return mOptions["-R"] != null
                || mOptions["-r"] != null
                || mOptions["--recursive"] != null;
        }

        /// <summary>
        /// Without * or ?, the whole path becomes basePath and the regex matches anything;
        /// otherwise the path is split at its last separator, so "src" + separator + "*.cs" gives
        /// basePath "src" and a regex built from "*.cs".
        /// </summary>
        public static Regex GetWildcardPattern(
            string path, out string basePath)
        {
            basePath = path;

            if (!ContainsWildcards(path))
                return new Regex(".*");

            WildcardArgument wildcardArg = GetWildCardArgument(path);

            basePath = wildcardArg.Directory;

            return BuildRegex(wildcardArg.Wildcard);
        }

        public string Command
        {
            get
            {
                return mCommandName;
            }
        }

        public string this[string key]
        {
            get
            {
                return mOptions[key];
            }
        }

        public void Remove(string key)
        {
            mOptions.Remove(key);
        }

        /// <summary>
        /// Peek and read share one cursor, and the first call to either one expands wildcards
        /// before anything is returned.
        /// </summary>
        public string PeekArgument()
        {
            if (mbExpandWilcards)
            {
                ExpandWildcardArguments();
                mbExpandWilcards = false;
            }

            return GetNextArgument(true);
        }

        public string ReadArgument()
        {
            if (mbExpandWilcards)
            {
                ExpandWildcardArguments();
                mbExpandWilcards = false;
            }

            return GetNextArgument(false);
        }

        /// <summary>
        /// Reads without starting wildcard expansion; expansion still runs on the first later
        /// ReadArgument or PeekArgument and replaces the list the cursor indexes.
        /// </summary>
        public string ReadRawArgument()
        {
            return GetNextArgument(false);
        }

        public string PeekRawArgument()
        {
            return GetNextArgument(true);
        }

        /// <summary>
        /// Counts every token, including the command name and options, not just positional
        /// arguments.
        /// </summary>
        public int ArgumentCount()
        {
            return mArguments.Length;
        }

        /// <summary>
        /// Number of positional arguments consumed so far, lines read from standard input included.
        /// </summary>
        public int ArgumentReadCount()
        {
            return mCurrentArgument;
        }

        public void DontExpandWildcards()
        {
            mbExpandWilcards = false;
        }

        /// <summary>
        /// The cursor is not reset, so later reads fall through to standard input in pipe mode or
        /// return null.
        /// </summary>
        public void ClearArguments()
        {
            if(mIndependentArguments != null)
                mIndependentArguments.Clear();
        }
               
        /// <summary>
        /// Consumes every remaining expanded argument; when a recursive option is present, each one
        /// goes through GetPathsFromArgument.ByRecursion, which receives true unless "--symlink"
        /// was given, and otherwise it is added unchanged.
        /// </summary>
        public string[] GetPathsFromArguments()
        {
            List<string> result = new List<string>();

            string arg;
            while ((arg = ReadArgument()) != null)
            {
                if (IsRecursive())
                {
                    GetPathsFromArgument.ByRecursion(
                        arg,
                        this["--symlink"] == null,
                        result);
                    continue;
                }

                result.Add(arg);
            }

            return result.ToArray();
        }

        public CommandLineArguments Duplicate()
        {
            // The copy is rebuilt with the public constructor, so it starts at index 1 and applies
            // -path again; its reader is the default console one and it expands wildcards on its
            // own first read.
            CommandLineArguments cla_ = new CommandLineArguments(new List<string>(mArguments).ToArray());
            StringDictionary options = new StringDictionary();
            foreach (System.Collections.DictionaryEntry arg in mOptions)
                options.Add((string)arg.Key, (string)arg.Value);
            // The copy's parsed options are replaced by a copy of this instance's, and the cursor
            // is carried over so reading resumes at the same point.
            cla_.mOptions = options;
            cla_.mCurrentArgument = mCurrentArgument;
            return cla_;
        }

        /// <summary>
        /// Copies every token after index 0, options included, whatever mFirstArgumentToProcess is;
        /// for example ["add","-R","a"] gives ["-R","a"].
        /// </summary>
        public string[] CopySubcommandRawArgs()
        {
            // rest of args without the command
            string[] subArgs = new string[mArguments.Length - 1];
            Array.Copy(mArguments, 1, subArgs, 0, mArguments.Length - 1);
            return subArgs;
        }

        /// <summary>
        /// Maps the cursor onto the raw list by skipping one non-empty raw token per consumed
        /// argument and returns everything after it. Example: raw ["a","","b","c"] with cursor 2
        /// skips "a", "" and "b" and returns ["c"].
        /// </summary>
        public List<string> PeekRemainingRawArguments()
        {
            int iCurrentRawArgument = 0;
            int iCurrentArgument = 0;

            while ((iCurrentArgument < mCurrentArgument) &&
                    (iCurrentRawArgument < mRawIndependentArguments.Count))
            {
                if (mRawIndependentArguments[iCurrentRawArgument] != string.Empty)
                    iCurrentArgument++;

                iCurrentRawArgument++;
            }

            return mRawIndependentArguments.GetRange(
                iCurrentRawArgument,
                mRawIndependentArguments.Count - iCurrentRawArgument);
        }

        /// <summary>
        /// Joins all tokens, command and options included, with single spaces; an empty token adds
        /// an extra space, and only trailing spaces are trimmed.
        /// </summary>
        public string GetRawArgsStr()
        {
            string sArgs = string.Empty;
            foreach (string sArg in mArguments)
            {
                sArgs += sArg;
                sArgs += " ";
            }

            return sArgs.TrimEnd();
        }

        public List<WildcardArgument> GetWildCardArguments()
        {
            return new List<WildcardArgument>(mWildcardArguments);
        }

        /// <summary>
        /// Serves arguments from the in-memory list while the cursor is inside it, and then, only
        /// when "-" was given, from standard input lines. The cursor keeps counting past the list,
        /// so ArgumentReadCount includes piped lines.
        /// </summary>
        string GetNextArgument(bool bPeekMode)
        {
            if (mArgumentEof)
                return null;

            // try to get the arguments from the commandline
            if (mCurrentArgument < mIndependentArguments.Count)
            {
                if (bPeekMode)
                    return mIndependentArguments[mCurrentArgument];

                return mIndependentArguments[mCurrentArgument++];
            }

            // if no arguments in the commandline and not '-', 
            // then return null because no other options can be read
            bool bPipeMode = mOptions["-"] != null;
            if (!bPipeMode)
                return null;

            // return null if reached EOF
            string sStandardInput = (mPeekedStandardInput != null) ?
                mPeekedStandardInput : mStandardInput.ReadLine();

            // A read clears the held line and a peek keeps it, so repeated peeks followed by one
            // read all see the same line.
            mPeekedStandardInput = bPeekMode ? sStandardInput : null;

            // A blank line ends input just as end of stream does, and the end is remembered in
            // mArgumentEof.
            if (string.IsNullOrEmpty(sStandardInput))
            {
                mArgumentEof = true;
                return null;
            }

            if (!bPeekMode)
                mCurrentArgument++;

            return sStandardInput;
        }

        /// <summary>
        /// Splits at the first '='; a token with no '=', or with nothing after it, is stored with
        /// an empty value. Example: "--a=b=c" gives key "--a" and value "b=c".
        /// </summary>
        void ParseSingleOption(string s)
        {
            int iIndexEqual = s.IndexOf('=');

            if (iIndexEqual == -1)
            {
                AddOption(s, string.Empty);
                return;
            }

            string sKey = s.Substring(0, iIndexEqual);

            if (s.Length > iIndexEqual + 1)
            {
                AddOption(sKey, s.Substring(iIndexEqual + 1));
                return;
            }

            AddOption(sKey, string.Empty);
        }

        /// <summary>
        /// Each option may appear only once; -m and -c also set the comment.
        /// </summary>
        void AddOption(string key, string arg)
        {
            if (mOptions.ContainsKey(key))
            {
                throw new CmException("DUPLICATED_ARG", key);
            }

            if (IsComment(key))
                mComment = arg;

            mOptions.Add(key, arg);
        }

        /// <summary>
        /// Each positional argument containing * or ? is replaced by its matching files and
        /// directories, so a pattern that matches nothing drops out; other arguments keep their
        /// place.
        /// </summary>
        void ExpandWildcardArguments()
        {
            List<string> sExpandedArgs = new List<string>();

            foreach (string sArgument in mIndependentArguments)
            {
                if (!ContainsWildcards(sArgument))
                {
                    sExpandedArgs.Add(sArgument);
                    continue;
                }

                ExpandWildcardArgument(sArgument, sExpandedArgs, mWildcardArguments, IsRecursive());
            }

            mIndependentArguments = sExpandedArgs;
        }

        /// <summary>
        /// Recursion applies only when the command line asks for it and the pattern is not exactly
        /// "*", so a recursive "*" lists only the direct children of its directory.
        /// </summary>
        static void ExpandWildcardArgument(
            string argument,
            List<string> expandedArguments,
            List<WildcardArgument> wildcardArguments,
            bool isRecursive)
        {
            WildcardArgument wildcardArg = GetWildCardArgument(argument);

            wildcardArguments.Add(wildcardArg);

            bool bRecursive = isRecursive && !wildcardArg.IsUniversalMatch();

            expandedArguments.AddRange(
                GetMatchingItems(new FsReader(),
                    wildcardArg, true, true, bRecursive));
        }

        /// <summary>
        /// Only '*' and '?' count as wildcards.
        /// </summary>
        public static bool ContainsWildcards(string path)
        {
            return path.IndexOf('*') > -1 || path.IndexOf('?') > -1;
        }

        /// <summary>
        /// Splits at the last platform separator only; with no separator the pattern is searched
        /// for in the current directory. Example: "a" + separator + "b" + separator + "*.txt" gives
        /// directory "a" + separator + "b" and pattern "*.txt".
        /// </summary>
        public static WildcardArgument GetWildCardArgument(
            string wildcardPath)
        {
            int iLastIndexSlash = wildcardPath.LastIndexOf(Path.DirectorySeparatorChar);

            if (iLastIndexSlash > -1)
            {
                string sDirectory = wildcardPath.Substring(0, iLastIndexSlash);
                string sWildcard = wildcardPath.Substring(iLastIndexSlash + 1);
                return new WildcardArgument(sDirectory, sWildcard);
            }

            return new WildcardArgument(CurrentDirectory.Get(), wildcardPath);
        }

        /// <summary>
        /// Breadth-first walk from the pattern's directory. Each directory's nodes come from
        /// fsReader, only node names (not full paths) are tested, and the results are full paths
        /// built with Path.Combine.
        /// </summary>
        public static List<string> GetMatchingItems(
            FsReader fsReader,
            WildcardArgument wildcardArg,
            bool bDirectories, bool bFiles, bool bRecursive)
        {
            List<string> matchingItems = new List<string>();

            var directoriesToExplore = new Queue<string>();
            directoriesToExplore.Enqueue(wildcardArg.Directory);

            Regex wildcardRegex = null;

            while (directoriesToExplore.Count > 0)
            {
                string directoryToRead = directoriesToExplore.Dequeue();

                IReadOnlyList<FsNode> filesAndDirs = fsReader.GetNodes(directoryToRead);

                // A directory whose nodes cannot be read is skipped, so an unreadable start
                // directory yields an empty list.
                if (filesAndDirs == null)
                    continue;

                // The regex is built lazily, once, when the first readable directory is reached.
                if (wildcardRegex == null)
                {
                    wildcardRegex = BuildRegex(wildcardArg.Wildcard);
                }

                foreach (FsNode node in filesAndDirs)
                {
                    // folders in a queue to be read after
                    string sChildItemPath = Path.Combine(directoryToRead, node.Name);

                    // Subdirectories are queued before the name test, so recursion also enters
                    // folders whose names do not match.
                    if (bRecursive && node.IsDir)
                        directoriesToExplore.Enqueue(sChildItemPath);

                    if (!wildcardRegex.IsMatch(node.Name))
                        continue;

                    // filter folders, files determined in the object
                    if ((bDirectories && node.IsDir) ||
                        (bFiles && !node.IsDir))
                        matchingItems.Add(sChildItemPath);
                }
            }

            return matchingItems;
        }

        /// <summary>
        /// Matching ignores case when PathHelper reports a case-insensitive file system.
        /// </summary>
        static Regex BuildRegex(string wildcard)
        {
            string sPattern = PatternGenerator.GetPatternFromWildCardPath(wildcard);

            return PathHelper.IsCaseInsensitiveFs() ?
                new Regex(sPattern, RegexOptions.IgnoreCase) :
                new Regex(sPattern);
        }

        /// <summary>
        /// The command name is always args[0]; the remaining tokens from mFirstArgumentToProcess
        /// are sorted into comment values, options and positional arguments in a single pass.
        /// </summary>
        void ParseArguments()
        {
            if (mArguments.Length == 0)
            {
                mIndependentArguments = new List<string>();
                mRawIndependentArguments = new List<string>();
                return;
            }

            mCommandName = mArguments[0];
            bool bCommentOption = false;
            string sCommentKey = string.Empty;

            List<string> independentArguments = new List<string>();
            List<string> rawIndependentArguments = new List<string>();

            for (int i = mFirstArgumentToProcess; i < mArguments.Length; i++)
            {
                string sArg = mArguments[i];
                if (sArg == string.Empty)
                {
                    // Empty tokens go only to the raw list; one that follows -m or -c is dropped
                    // and the flag keeps waiting for its value.
                    if (!bCommentOption)
                        rawIndependentArguments.Add(sArg);
                    continue;
                }

                // The token after -m or -c is taken as the comment even if it starts with '-'; a
                // -m or -c that is the last token adds no option at all.
                if (IsComment(sArg))
                {
                    // start comment
                    bCommentOption = true;
                    sCommentKey = sArg;
                    continue;
                }
                else if (bCommentOption)
                {
                    bCommentOption = false;
                    AddOption(sCommentKey, ReplaceLineReturns(sArg));
                    sCommentKey = string.Empty;
                    continue;
                }

                if (mTranslatePlasticNetworkProtocolArguments &&
                    sArg.StartsWith(PLASTIC_NETWORK_PROTOCOL))
                {
                    sArg = sArg.Remove(0, PLASTIC_NETWORK_PROTOCOL.Length);
                    sArg = "--" + URLUtils.Get().UnEscapeUrl(sArg);
                    mbOpenedFromURL = true;
                }

                if (IsSingleOption(sArg))
                {
                    ParseSingleOption(sArg);
                    continue;
                }

                independentArguments.Add(sArg);
                rawIndependentArguments.Add(sArg);
            }

            mIndependentArguments = independentArguments;
            mRawIndependentArguments = rawIndependentArguments;
        }

        /// <summary>
        /// Turns the two-character sequences backslash-backslash, backslash-n and backslash-r into
        /// a backslash, a newline and a carriage return; any other backslash, including one at the
        /// end, is kept. Text before the first backslash is copied in one step.
        /// </summary>
        static string ReplaceLineReturns(string comment)
        {
            int iIndexReverseSlash = comment.IndexOf('\\');
            if (iIndexReverseSlash == -1)
                return comment;

            StringBuilder commentBuilder = new StringBuilder();
            commentBuilder.Append(comment, 0, iIndexReverseSlash);

            for (int i = iIndexReverseSlash; i < comment.Length; i++)
            {
                if (comment[i] == '\\' && comment.Length > i + 1)
                {
                    switch (comment[i + 1])
                    {
                        case '\\':
                            commentBuilder.Append('\\');
                            i++;
                            continue;
                        case 'n':
                            commentBuilder.Append('\n');
                            i++;
                            continue;
                        case 'r':
                            commentBuilder.Append('\r');
                            i++;
                            continue;
                    }
                }
                commentBuilder.Append(comment[i]);
            }

            return commentBuilder.ToString();
        }

        /// <summary>
        /// A lone "-" is an option (pipe mode); "-x…" is one unless the second character is '/' or
        /// '='; "--x…" is one unless the third character is '=' or '-'. So "-r" and "--server=a"
        /// are options, while "--", "--=x" and "---x" are positional. The token must be non-empty,
        /// which ParseArguments guarantees.
        /// </summary>
        static bool IsSingleOption(string s)
        {
            if (s[0] != '-')
                return false;

            if (s.Length == 1)
                return true;

            if (s.Length < 2)
                return false;

            if (s[1] == '/')
                return false;

            if (s[1] == '=')
                return false;

            if (s[1] != '-')
                return true;

            if (s.Length < 3)
                return false;

            return s[2] != '=' && s[2] != '-';
        }

        private static bool IsComment(string key)
        {
            return key == COMMENT_KEY_M || key == COMMENT_KEY_C;
        }

        private const string PLASTIC_NETWORK_PROTOCOL = "plastic://";
        private const string COMMENT_KEY_C = "-c";
        private const string COMMENT_KEY_M = "-m";

        /// <summary>
        /// Does nothing unless at least one encryption option is present; then the server and
        /// password must both be non-empty, and a missing method defaults to Aes128.
        /// </summary>
        static void ReadAndSetEncryptionSettings(CommandLineArguments cla)
        {
            string encryptionMethodStr = cla["--encryptmethod"];
            string encryptionPassword = cla["--encryptpassword"];
            string encryptionServer = cla["--encryptserver"];

            if (encryptionMethodStr == null &&
                encryptionPassword == null &&
                encryptionServer == null)
                    return;

            ValidateEncryptionServer(encryptionServer);
            ValidateEncryptionPassword(encryptionPassword);
            EnumCompressionType encryptionMethod = GetValidEncryptionType(encryptionMethodStr);

            ClientEncryptionServiceProvider.SetInMemoryEncryptionSettingsForServer(encryptionServer,
                encryptionMethod, encryptionPassword, CmConnection.Get().GetBuildPlasticServer());
        }

        static void ValidateEncryptionServer(string encryptionServer)
        {
            if (encryptionServer == null)
                throw new CmClientException("MISSING_ENCRYPTION_SERVER");

            if (encryptionServer == string.Empty)
                throw new CmClientException("EMPTY_ENCRYPTION_SERVER");
        }

        static void ValidateEncryptionPassword(string encryptionPassword)
        {
            if (encryptionPassword == null)
                throw new CmClientException("MISSING_ENCRYPTION_PASSWORD");

            if (encryptionPassword == string.Empty)
                throw new CmClientException("EMPTY_ENCRYPTION_PASSWORD");
        }

        /// <summary>
        /// Only the three AES sizes are accepted; any other parsed value raises
        /// INVALID_ENCRYPTION_METHOD with the text as given.
        /// </summary>
        static EnumCompressionType GetValidEncryptionType(string encryptionMethod)
        {
            if (encryptionMethod == null)
                return EnumCompressionType.Aes128;

            EnumCompressionType encryptionType = EncryptionType.FromString(encryptionMethod);

            if (!IsValidEncryptionType(encryptionType))
                throw new CmClientException("INVALID_ENCRYPTION_METHOD",
                    encryptionMethod);

            return encryptionType;
        }

        static bool IsValidEncryptionType(EnumCompressionType encryptionType)
        {
            return encryptionType == EnumCompressionType.Aes128
                    || encryptionType == EnumCompressionType.Aes192
                    || encryptionType == EnumCompressionType.Aes256;
        }

        /// <summary>
        /// A non-empty -clientconf wins; otherwise the --clientconf value is returned, which may be
        /// null.
        /// </summary>
        string GetClientConfValue()
        {
            string sClientConf = this["-clientconf"];
            if (!string.IsNullOrEmpty(sClientConf))
                return sClientConf;

            return this["--clientconf"];
        }

        /// <summary>
        /// Order of precedence: the PLASTICWKS environment variable, then -wks, then --server; an
        /// empty value falls through to the next source.
        /// </summary>
        string GetServerValue()
        {
            string sServer = System.Environment.
                GetEnvironmentVariable("PLASTICWKS");
            if (!string.IsNullOrEmpty(sServer))
                return sServer;

            sServer = this["-wks"];
            if (!string.IsNullOrEmpty(sServer))
                return sServer;

            return this["--server"];
        }

        string GetCacheServerValue()
        {
            string sCacheServer = this["-cacheserver"];
            if (!string.IsNullOrEmpty(sCacheServer))
                return sCacheServer;

            return this["--cacheserver"];
        }

    }
}
