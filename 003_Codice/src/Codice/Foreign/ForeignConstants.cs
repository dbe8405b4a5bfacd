/*
 * Holds the prefix that ReferenceMapper puts before tag names to turn them into branch names.
 */
namespace Codice.Foreign {
    public class ForeignConstants {
        public const string TAG_BRANCH_PREFFIX = "tag-";
    }
}
