/*
 * Looks up the end-of-line conversion to apply to a file from its extension. Build creates the
 * object and loads, once, the default conversion from the client configuration and any rules from
 * eolconversion.conf in the install configuration folder. Afterwards GetEolConversionForExtension
 * only reads that state, returning the client default when the rules file is missing or no rule
 * matches.
 */
using System;

using Codice;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class EolConversionFilter
    {
        public static EolConversionFilter Build()
        {
            EolConversionFilter result = new EolConversionFilter();
            result.Initialize();

            return result;
        }

        public EolConversion GetEolConversionForExtension(string path)
        {
            // Skips the matcher entirely when no rules file was loaded.
            if (!mbAreRulesDefined)
                return mDefaultEolConversion;

            EolConversion value;
            // Only the extension is matched, e.g. "src/a.CS" is looked up as ".CS"; a path without
            // extension passes an empty string.
            if (mPathValueMatcher.TryMatchValueForExtension(
                System.IO.Path.GetExtension(path), out value))
                return value;

            return mDefaultEolConversion;
        }

        void Initialize()
        {
            mPathValueMatcher = new PathValueMatcher<EolConversion>(Parser);
            mDefaultEolConversion = ClientConfig.Get().GetAutoEolConversion();
            LoadUserConfiguration();
        }

        void LoadUserConfiguration()
        {
            string confFilePath = WorkspaceFilter.GetInstallConfigurationFile(EOL_FILE_NAME);
            LoadConfigurationFile(confFilePath);
        }

        void LoadConfigurationFile(string confFilePath)
        {
            if (!System.IO.File.Exists(confFilePath))
                return;

            mPathValueMatcher.LoadPatternsFile(confFilePath);
            mbAreRulesDefined = true;
        }

        PathValueMatcher<EolConversion> mPathValueMatcher;
        EolConversion mDefaultEolConversion;
        bool mbAreRulesDefined = false;

        const string EOL_FILE_NAME = "eolconversion.conf";

        static readonly ILog mLog = LogManager.GetLogger("EolFilter");

        /// <summary>
        /// Shared by every instance; the value text of each line goes to EolConversionValueParser.
        /// </summary>
        static readonly PathValueSpaceLineParser<EolConversion> Parser =
            new PathValueSpaceLineParser<EolConversion>(
                new EolConversionValueParser());

        class EolConversionValueParser :
            ITryParsePathValue<EolConversion>
        {
            bool ITryParsePathValue<EolConversion>.
                TryParse(ReadOnlySpan<char> valueSpan, out EolConversion value)
            {
                // Case-insensitive enum match; an unrecognized value is logged and reported as a
                // failed parse.
                if (Enum.TryParse(valueSpan, true, out value))
                    return true;

                mLog.WarnFormat("Invalid EOL value: {0}", valueSpan.ToString());
                return false;
            }
        }
    }
}
