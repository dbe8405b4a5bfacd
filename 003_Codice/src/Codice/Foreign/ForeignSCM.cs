/*
 * Base for foreign repository adapters. It keeps the head revision, server URI and base path given
 * at construction for subclasses, with -1 marking an invalid revision.
 */
namespace Codice.Foreign
{
    public abstract class ForeignSCM
    {
        public static readonly int InvalidRevision = -1;

        public ForeignSCM(int foreignHead, string serverUri, string basePath)
        {
            mForeignHead = foreignHead;
            mServerUri = serverUri;
            mBasePath = basePath;
        }

        protected string mServerUri;
        protected string mBasePath;
        protected int mForeignHead = InvalidRevision;
    }
}
