/*
 * Shared constants for Git ref prefixes, path separators, the tag peel suffix, the blob copy
 * buffer size and SHA-1 lengths.
 */
namespace Codice.Foreign
{
    public class GitConstants
    {
        // Refs constants

        public const string GIT_REFS_HEADS = "refs/heads/";
        public const string GIT_REFS_TAGS = "refs/tags/";

        internal const string TAG_TRAILING_CHARS = "^{}";

        internal const string PATH_SEPARATOR = "/";
        internal const char PATH_SEPARATOR_CHAR = '/';

        /// <summary>
        /// 4194304 is 4 * 1024 * 1024; each GitPuller allocates one buffer of this size.
        /// </summary>
        internal const int MAX_BUFFER_SIZE = 4194304; //4MB in bytes

        // SHA constants

        internal const short SHA_BYTE_LENGTH = 20;
        internal const short SHA_STRING_LENGTH = 40;
    }
}
