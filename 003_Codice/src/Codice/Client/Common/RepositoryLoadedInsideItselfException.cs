/*
 * Holds a repository spec and two paths for the REP_CANNOT_BE_LOADED_INSIDE_ITSELF error. It
 * exposes them as read-only properties and supplies them as message arguments in this order: the
 * repository's display string, the new path, then the already loaded parent path. The repository
 * spec must be non-null when the arguments are built, because its display string is read at that
 * point.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class RepositoryLoadedInsideItselfException : CmClientException
    {
        RepositorySpec mRepSpec;
        string mNewCmPath;
        string mParentLoadedCmPath;

        public RepositorySpec RepSpec { get { return mRepSpec; } }
        public string NewCmPath { get { return mNewCmPath; } }
        public string ParentLoadedCmPath { get { return mParentLoadedCmPath; } }

        public RepositoryLoadedInsideItselfException(
            RepositorySpec repSpec,
            string newCmPath,
            string parentLoadedCmPath)
            : base("REP_CANNOT_BE_LOADED_INSIDE_ITSELF")
        {
            mRepSpec = repSpec;
            mNewCmPath = newCmPath;
            mParentLoadedCmPath = parentLoadedCmPath;
        }

        public override object[] GetExceptionArguments()
        {
            object[] aArguments = new object[3];

            aArguments[0] = mRepSpec.ToDisplayString();
            aArguments[1] = mNewCmPath;
            aArguments[2] = mParentLoadedCmPath;

            return aArguments;
        }
    }
}
