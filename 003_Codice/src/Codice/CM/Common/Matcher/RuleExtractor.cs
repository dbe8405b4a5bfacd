/*
 * Parses one text rule and stores it in a Rules set under the cheapest category that expresses it.
 * The forms are tried in a fixed order: explicit "^...$" regexes, spellings of "everything", and
 * extension rules come first. Then, after a single leading or trailing '*' is widened to '**',
 * come contains, starts-with and ends-with forms, with plain match rules last. A form becomes
 * direct lookups when PathValidator shows its text is literal, and falls back to PatternGenerator
 * regexes when wildcards remain. The case setting given at construction only affects those
 * regexes.
 */
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Matcher
{
    internal class RuleExtractor
    {
        internal RuleExtractor(bool matchIgnoringCase)
        {
            mPathValidator = new PathValidator();
            mbMatchIgnoringCase = matchIgnoringCase;
        }

        internal void ExtractRule(string rule, Rules rules)
        {
            // A rule written as "^...$" is used verbatim as a regular expression and skips
            // wildcard parsing.
            if (IsRegularExpressionPatternRule(rule))
            {
                AddRuleAsRegexPatternRule(rule, mbMatchIgnoringCase, rules);
                return;
            }

            if (IsEverythingRule(rule))
            {
                AddEverythingRule(rules);
                return;
            }

            if (ExtractExtensionRule(rule, mPathValidator, rules))
                return;

            rule = ExpandLeadingAsterisk(rule);
            rule = ExpandTrailingAsterisk(rule);

            // Contains is tried first because a rule like "**tmp**" would also pass the
            // starts-with and ends-with tests.
            if (ExtractContainsRule(rule, mPathValidator, mbMatchIgnoringCase, rules))
                return;

            if (ExtractStartsWithRule(rule, mPathValidator, mbMatchIgnoringCase, rules))
                return;

            if (ExtractEndsWithRule(rule, mPathValidator, mbMatchIgnoringCase, rules))
                return;

            ExtractMatchRule(rule, mPathValidator, mbMatchIgnoringCase, rules);
        }

        static bool IsRegularExpressionPatternRule(string rule)
        {
            return (rule.Length >= 2 &&
                    rule[0] == '^' && rule[rule.Length - 1] == '$');
        }

        static void AddRuleAsRegexPatternRule(string pattern, bool bMacthIgnoringCase, Rules rules)
        {
            // An invalid pattern makes the Regex constructor throw ArgumentException, which is not
            // caught here and reaches the caller of Filter.AddRule.
            Regex expression = new Regex(pattern,
                bMacthIgnoringCase ? RegexOptions.IgnoreCase : RegexOptions.None);

            rules.AddRegexRule(expression);
        }

        static bool IsEverythingRule(string rule)
        {
            switch (rule.Length)
            {
                case 1:
                    return rule[0] == '*' || rule[0] == '/';

                case 2:
                    if (rule[0] == '*')
                        return rule[1] == '*' || rule[1] == '/';
                    return rule[0] == '/' && rule[1] == '*';

                case 3:
                    if (rule[0] == '/')
                        return rule[1] == '*' && rule[2] == '*';
                    if (rule[0] != '*')
                        return false;
                    if (rule[1] == '*')
                        return rule[2] == '/';
                    return rule[1] == '/' && rule[2] == '*';

                case 5:
                    return (rule[0] == '*' && rule[1] == '*' && rule[2] == '/' &&
                        rule[3] == '*' && rule[4] == '*');

                default:
                    return false;
            }
        }

        static void AddEverythingRule(Rules rules)
        {
            rules.AddEverythingRule();
        }

        static bool ExtractExtensionRule(
            string rule,
            PathValidator pathValidator,
            Rules rules)
        {
            if (rule.Length == 1)
                return false;

            if (rule.Length < 3 || rule[0] != '*')
                return false;

            if (rule[1] == '.') // *.
                return ExtractExtensionRule(rule, 1, pathValidator, rules);

            if (rule.Length < 4 || rule[1] != '*')
                return false;

            if (rule[2] == '.') // **.
                return ExtractExtensionRule(rule, 2, pathValidator, rules);

            return rule.Length >= 6 && rule[2] == DIR_SEPARATOR &&
                rule[3] == '*' && rule[4] == '.' && // **/*.
                ExtractExtensionRule(rule, 4, pathValidator, rules);
        }

        static bool ExtractExtensionRule(
            string rule,
            int extensionStart,
            PathValidator pathValidator,
            Rules rules)
        {
            // The text after the dot must contain no dot and no invalid name character. The
            // caller's length checks keep that text non-empty.
            if (!pathValidator.IsValidExtension(rule, extensionStart + 1))
                return false;

            if (extensionStart == 0)
            {
                rules.AddExtensionRule(rule);
                return true;
            }

            // remove ** at the start
            rules.AddExtensionRule(rule.Substring(extensionStart));
            return true;
        }

        /// <summary>
        /// Turns a single leading '*' into '**', so "*tmp" becomes "**tmp" and later parsers only
        /// handle the double form. Single-character rules are returned as they are, which keeps
        /// rule[1] in range.
        /// </summary>
        static string ExpandLeadingAsterisk(string rule)
        {
            if (rule.Length == 1 || rule[0] != '*' || rule[1] == '*')
                return rule;

            return "*" + rule;
        }

        static string ExpandTrailingAsterisk(string rule)
        {
            // This is the trailing counterpart: "tmp*" becomes "tmp**", and the length check keeps
            // rule[Length - 2] in range.
            if (rule.Length == 1 || rule[rule.Length - 1] != '*' || rule[rule.Length - 2] == '*')
                return rule;

            return rule + "*";
        }

        static bool ExtractContainsRule(
            string rule, PathValidator pathValidator, bool bMatchIgnoringCase, Rules rules)
        {
            if (rule.Length < 5)
                return false;

            if (rule[0] != '*' || rule[1] != '*' ||
                rule[rule.Length - 2] != '*' || rule[rule.Length - 1] != '*')
            {
                return false;
            }

            // **/somedir/**
            if (rule.Length > 6 &&
                rule[2] == DIR_SEPARATOR && rule[rule.Length - 3] == DIR_SEPARATOR &&
                pathValidator.IsValidName(rule, 3, rule.Length - 6))
            {
                rules.AddDirectoryContentByNameRule(rule.Substring(3, rule.Length - 6));
                return true;
            }

            // **somedir** or **some*dir**
            if (pathValidator.IsValidPath(rule, 2, rule.Length - 4))
            {
                rules.AddContainsRule(rule.Substring(2, rule.Length - 4)); // remove the ** at the ends
                return true;
            }

            // **/*somedir**
            if (rule.Length > 6 &&
                rule[2] == DIR_SEPARATOR && rule[3] == '*' &&
                pathValidator.IsValidPath(rule, 4, rule.Length - 6))
            {
                rules.AddContainsRule(rule.Substring(4, rule.Length - 6)); // remove the **/* at the ends
                return true;
            }

            // **/*somedir/*/*dir/**
            AddRuleAsRegexPatternRule(PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
            return true;
        }

        static bool ExtractStartsWithRule(
            string rule, 
            PathValidator pathValidator,
            bool bMatchIgnoringCase,
            Rules rules)
        {
            //somedir/** or some*dir/** or somedir/ or some*dir/ or somedir or some*dir
            if (rule.Length < 3 || rule[rule.Length - 1] != '*' || rule[rule.Length - 2] != '*')
                return false;

            if (!pathValidator.IsValidPath(rule, 0, rule.Length - 2))
            {
                int directoryDepthSeparatorCharPosition = rule.IndexOf(
                    DIR_SEPARATOR, 0, rule.Length - 3);

                int firstPossibleDepth = rule.IndexOf(DIR_DEPTH, 0, rule.Length - 2);

                if (directoryDepthSeparatorCharPosition == -1 && firstPossibleDepth == -1)
                {
                    // only file name with * expressions: patches * / **
                    //                                    patches * / **/*
                    rule = DIR_DEPTH + DIR_SEPARATOR + rule;
                }

                AddRuleAsRegexPatternRule(
                    PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
                return true;
            }

            // somedir/
            if (rule[rule.Length - 3] == DIR_SEPARATOR &&
                pathValidator.IsValidName(rule, 0, rule.Length - 3))
            {
                rules.AddDirectoryContentByNameRule(rule.Substring(0, rule.Length - 3));
                return true;
            }

            // somedir**
            if (pathValidator.IsValidName(rule, 0, rule.Length - 2))
            {
                // avoid matching **/somedir/somedir
                rules.AddContainsRule("/" + rule.Substring(0, rule.Length - 2) );
                return true;
            }

            // some/dir/**
            rules.AddStartsWithRule(rule.Substring(0, rule.Length - 2));
            return true;
        }

        static bool ExtractEndsWithRule(
            string rule, 
            PathValidator pathValidator, 
            bool bMatchIgnoringCase, 
            Rules rules)
        {
            // **
            if (rule.Length < 3 || rule[0] != '*' || rule[1] != '*')
                return false;

            // **/somedir
            if (rule.Length > 4 && 
                rule[2] == DIR_SEPARATOR && 
                pathValidator.IsValidName(rule, 3))
            {
                string dir = rule.Substring(3);

                rules.AddNameRule(dir);
                rules.AddDirectoryContentByNameRule(dir);
                return true;
            }

            // **/somedir/
            if (rule.Length > 5 && 
                rule[2] == DIR_SEPARATOR &&
                rule[rule.Length - 1] == DIR_SEPARATOR &&
                pathValidator.IsValidName(rule, 3, rule.Length - 4))
            {
                string dir = rule.Substring(3, rule.Length - 4);
                rules.AddDirectoryContentByNameRule(dir);
                return true;
            }

            // **intalled
            if (pathValidator.IsValidPath(rule, 2))
            {
                AddEndsWithPathRule(rule.Substring(2), rules);
                return true;
            }

            // **/*installed
            if (rule.Length > 5 &&
                rule[2] == DIR_SEPARATOR && rule[3] == '*' &&
                pathValidator.IsValidPath(rule, 4))
            {
                AddEndsWithPathRule(rule.Substring(4), rules);
                return true;
            }

            // **/*dir/*/*dir
            AddRuleAsRegexPatternRule(
                PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
            // **/*dir/*/*dir/**
            AddRuleAsRegexPatternRule(
                PatternGenerator.GetPatternFromWildCardPath(rule + DIR_DEPTH_PATTERN_WILDCARD), bMatchIgnoringCase, rules);
            return true;
        }

        /// <summary>
        /// Stores a fragment that matches the suffix as a whole directory anywhere in the path.
        /// Unless the suffix ends with '/', it also stores an ends-with rule for the item itself.
        /// For example, "/a/b" gives the fragment "/a/b/" and the ends-with "/a/b", while "cache/"
        /// gives only the fragment "/cache/".
        /// </summary>
        static void AddEndsWithPathRule(
            string cleanEndWithPathRule,
            Rules rules)
        {
            if (cleanEndWithPathRule[cleanEndWithPathRule.Length - 1] ==
                DIR_SEPARATOR)
            {
                rules.AddContainsRule(cleanEndWithPathRule[0] == DIR_SEPARATOR ?
                    cleanEndWithPathRule : DIR_SEPARATOR + cleanEndWithPathRule);
                return;
            }

            rules.AddContainsRule(cleanEndWithPathRule[0] == DIR_SEPARATOR ?
                cleanEndWithPathRule + DIR_SEPARATOR :
                DIR_SEPARATOR + cleanEndWithPathRule + DIR_SEPARATOR);
            rules.AddEndsWithRule(cleanEndWithPathRule);
        }

        /// <summary>
        /// This is the last resort for rules that did not start or end with "**". For example,
        /// "bin" becomes a name and a directory name, "bin/" a directory name only, and "/src/bin/"
        /// a prefix.
        /// </summary>
        static void ExtractMatchRule(
            string rule,
            PathValidator pathValidator,
            bool bMatchIgnoringCase,
            Rules rules)
        {
            if (!pathValidator.IsValidPath(rule, 0))
            {
                int firstPossibleDepth = rule.IndexOf(DIR_DEPTH);

                if (rule.IndexOf(DIR_SEPARATOR) == -1 && firstPossibleDepth == -1)
                {
                    // only file name with * expressions: patches* / **
                    //                                    patche* / **/*
                    rule = DIR_DEPTH + DIR_SEPARATOR + rule;
                }

                AddRuleAsRegexPatternRule(
                    PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
                AddRuleAsRegexPatternRule(
                   PatternGenerator.GetPatternFromWildCardPath(rule + DIR_DEPTH_PATTERN_WILDCARD), bMatchIgnoringCase, rules);
                return;
            }

            if (pathValidator.IsValidName(rule, 0))
            {
                rules.AddDirectoryContentByNameRule(rule);
                rules.AddNameRule(rule);
                return;
            }

            if (rule[rule.Length - 1] == DIR_SEPARATOR)
            {
                if (pathValidator.IsValidName(rule, 0, rule.Length - 1))
                {
                    rules.AddDirectoryContentByNameRule(rule.Substring(0, rule.Length - 1));
                    return;
                }

                // A multi-segment path ending in '/' selects only what lies under it.
                rules.AddStartsWithRule(rule);
                return;
            }

            // Without a trailing '/', the rule covers the exact path and everything below it; for
            // example, "/src/main.c" stores the prefix "/src/main.c/" and the full path
            // "/src/main.c".
            rules.AddStartsWithRule(rule + DIR_SEPARATOR);
            rules.AddFullPathRule(rule);
        }

        PathValidator mPathValidator;
        bool mbMatchIgnoringCase;

        const char DIR_SEPARATOR = '/';
        const string DIR_DEPTH = "**";
        const string DIR_DEPTH_PATTERN_WILDCARD = "/**";
    }
}
