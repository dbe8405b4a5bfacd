/*
 * Tokens of stored rules: a comment prefix, plus the current-workspace variable in an older string
 * form and a newer single-character form.
 */
namespace Codice.CM.Common.Matcher
{
    public static class StoredRulesFormat
    {
        public const string OLD_CURRENT_WORKSPACE_VARIABLE = "$workspace";
        public const char CURRENT_WORKSPACE_VARIABLE = '/';
        public const char COMMENT_PREFIX = '#';
    }
}
