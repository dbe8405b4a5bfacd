/*
 * Prefix constants for each spec kind; SpecGenerator tests them with StartsWith and concatenates
 * them when building spec strings.
 */
namespace Codice.Client.Common
{
    public class SpecPreffix
    {
        public const string BRANCH = "br:";
        public const string BRANCHGUID = "brguid:";
        public const string CHANGESET = "cs:";
        public const string ITEM = "item:";
        /// <summary>
        /// Because of the colon, "itemid:" does not start with "item:", so a StartsWith test for
        /// ITEM misses it. The same holds for "wk:"/"wkserver:" and "rep:"/"repserver:".
        /// </summary>
        public const string ITEMID = "itemid:";
        public const string LINK = "lnk:";
        public const string MARKER = "lb:";
        public const string PATH = "path:";
        public const string REP = "rep:";
        public const string REPSERVER = "repserver:";
        public const string REV = "rev:";
        public const string REVID = "revid:";
        public const string SERVER = "server:";
        public const string SERVERPATH = "serverpath:";
        public const string SHELVE = "sh:";
        public const string TRIGGER = "trg:";
        public const string WK = "wk:";
        public const string WKSERVER = "wkserver:";
        public const string ATTRIBUTE = "att:";
    }
}
