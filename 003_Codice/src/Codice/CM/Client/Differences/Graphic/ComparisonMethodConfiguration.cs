/*
 * Loads and saves the comparison method kept under the comparisonmethod key of mergetool.conf. It
 * falls back to DefaultComparisonMethod when the entry is missing, empty or cannot be parsed.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class ComparisonMethodConfiguration
    {
        public static ComparisonMethodTypes Load()
        {
            string comparisonConfig = ConfigurationManager.GetEntry(
                MERGETOOL_CONFIG_FILE, COMPARISON_METHOD);

            if (string.IsNullOrEmpty(comparisonConfig))
                return DefaultComparisonMethod;

            try
            {
                // Matches enum member names while ignoring case; any parse failure lands in the
                // catch and yields the default.
                return (ComparisonMethodTypes) Enum.Parse(
                    typeof(ComparisonMethodTypes), comparisonConfig, true);
            }
            catch
            {
                return DefaultComparisonMethod;
            }
        }

        /// <summary>
        /// Writes the member name, the form Load parses back, and saves the file right away.
        /// </summary>
        public static void Save(ComparisonMethodTypes comparisonMethod)
        {
            ConfigurationManager.SetEntry(
                MERGETOOL_CONFIG_FILE, COMPARISON_METHOD, comparisonMethod.ToString());
            ConfigurationManager.Save(MERGETOOL_CONFIG_FILE);
        }

        public static ComparisonMethodTypes DefaultComparisonMethod =
            ComparisonMethodTypes.IgnoreEolWhiteSpaces;

        const string COMPARISON_METHOD = "comparisonmethod";
        const string MERGETOOL_CONFIG_FILE = "mergetool.conf";
    }
}
