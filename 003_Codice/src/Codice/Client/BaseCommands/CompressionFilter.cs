/*
 * Chooses the compression type for a file path. Files whose extension is known to be compressed
 * get None, paths matching a pattern in compression.conf get that pattern's value, and everything
 * else gets ZLib. The static builders create a PathValueMatcher and load the workspace or
 * installation compression.conf into it. When no file is found they pass null instead of the
 * matcher. Pattern values are parsed by the shared nested EnumCompressionTypeValueParser.
 */
using System;
using System.IO;


using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class CompressionFilter
    {
        const EnumCompressionType DEFAULT_COMPRESSION = EnumCompressionType.ZLib;

        CompressionFilter(
            PathValueMatcher<EnumCompressionType> pathValueMatcher)
        {
            mPathValueMatcher = pathValueMatcher;
        }

        public static CompressionFilter BuildWithDefaultCompression()
        {
            // A null matcher makes MatchedCompression skip the pattern lookup entirely.
            return new CompressionFilter(null);
        }

        public static CompressionFilter BuildFromUserConfiguration()
        {
            PathValueMatcher<EnumCompressionType> pathValueMatcher =
                new PathValueMatcher<EnumCompressionType>(Parser);

            // Only the installation-level file is loaded; if it does not exist, the filter falls
            // back to defaults.
            if (!LoadUserConfiguration(pathValueMatcher))
                return new CompressionFilter(null);

            return new CompressionFilter(pathValueMatcher);
        }

        public static CompressionFilter BuildFromWorkspace(string wkPath)
        {
            PathValueMatcher<EnumCompressionType> pathValueMatcher =
                new PathValueMatcher<EnumCompressionType>(Parser);

            // Because of the short-circuit, a workspace compression.conf, when present, is used
            // alone and the installation file is never loaded into the matcher.
            if (LoadWorkspaceConfiguration(wkPath, pathValueMatcher)
                || LoadUserConfiguration(pathValueMatcher))
            {
                return new CompressionFilter(pathValueMatcher);
            }

            return new CompressionFilter(null);
        }

        public EnumCompressionType MatchedCompression(string path)
        {
            string ext = System.IO.Path.GetExtension(path);

            // This check runs before any pattern, so no configured rule can make an already
            // compressed extension use ZLib.
            if (WellKnownCompressedFiles.IsAlreadyCompressed(ext))
                return EnumCompressionType.None;

            if (mPathValueMatcher == null)
                return EnumCompressionType.ZLib;

            EnumCompressionType matchedCompression;
            // The matcher receives the full path, the file name and the extension, e.g.
            // "src/a.txt", "a.txt" and ".txt". Without a match the result is ZLib.
            if (mPathValueMatcher.TryMatchValue(
                path, System.IO.Path.GetFileName(path), ext, out matchedCompression))
            {
                return matchedCompression;
            }

            return EnumCompressionType.ZLib;
        }

        static bool LoadUserConfiguration(
            PathValueMatcher<EnumCompressionType> pathValueMatcher)
        {
            string installConfFilePath = WorkspaceFilter.GetInstallConfigurationFile(PATTERNS_FILE_NAME);
            return LoadConfigurationFile(installConfFilePath, pathValueMatcher);
        }

        static bool LoadWorkspaceConfiguration(
            string wkPath,
            PathValueMatcher<EnumCompressionType> pathValueMatcher)
        {
            // A null workspace path counts as having no workspace file, so BuildFromWorkspace
            // falls back to the installation file.
            if (wkPath == null)
                return false;

            string wkConfFilePath =  WorkspaceFilter.GetWorkspaceConfigurationFile(
                wkPath, PATTERNS_FILE_NAME);

            return LoadConfigurationFile(wkConfFilePath, pathValueMatcher);
        }

        static bool LoadConfigurationFile(
            string confFilePath,
            PathValueMatcher<EnumCompressionType> pathValueMatcher)
        {
            // Returns true as soon as the file exists, without checking whether it held any valid
            // pattern.
            if (!System.IO.File.Exists(confFilePath))
                return false;

            pathValueMatcher.LoadPatternsFile(confFilePath);

            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("CompressionFilter");

        const string PATTERNS_FILE_NAME = "compression.conf";

        readonly PathValueMatcher<EnumCompressionType> mPathValueMatcher;

        /// <summary>
        /// Shared by every matcher built here; it hands the value text it reads to the nested
        /// parser.
        /// </summary>
        static readonly PathValueSpaceLineParser<EnumCompressionType> Parser =
            new PathValueSpaceLineParser<EnumCompressionType>(new EnumCompressionTypeValueParser());

        class EnumCompressionTypeValueParser : ITryParsePathValue<EnumCompressionType>
        {
            private const string COMPRESSION_NONE = "none";
            private const string COMPRESSION_ZIP = "zip";

            /// <summary>
            /// Values compare case-insensitively: "none" maps to None and "zip" to ZLib. Any other
            /// text is logged as a warning and returns false, with DEFAULT_COMPRESSION in the out
            /// value.
            /// </summary>
            bool ITryParsePathValue<EnumCompressionType>.TryParse(
                ReadOnlySpan<char> readValue, out EnumCompressionType value)
            {
                if (readValue.Equals(COMPRESSION_NONE, StringComparison.CurrentCultureIgnoreCase))
                {
                    value = EnumCompressionType.None;
                    return true;
                }

                if (readValue.Equals(COMPRESSION_ZIP,
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    value = EnumCompressionType.ZLib;
                    return true;
                }

                mLog.WarnFormat("Unknown compression format: {0}", readValue.ToString());

                value = DEFAULT_COMPRESSION;
                return false;
            }
        }
    }
}
