/*
 * Returns the changeset of a difference as a string. A difference with revision info uses that
 * revision's changeset. A changed xlink with no revision info asks XlinkResolver for the changeset
 * id. If resolving it throws, the xlink's changeset GUID is used. Any other difference yields an
 * empty string.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.Xlinks;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal static class GetDiffChangeset
    {
        internal static string Get(Difference diff, RepositorySpec repSpec)
        {
            if (diff.RevInfo != null)
                return diff.RevInfo.Changeset.ToString();

            return GetXlinkChangeset(diff as DiffXlinkChanged, repSpec);
        }

        /// <summary>
        /// The caller passes the result of an "as" cast, so a difference that is not an xlink
        /// change arrives here as null.
        /// </summary>
        static string GetXlinkChangeset(DiffXlinkChanged diff, RepositorySpec repSpec)
        {
            if (diff == null)
                return string.Empty;

            try
            {
                return XlinkResolver.Get().
                    GetChangesetId(diff.Xlink, repSpec).ToString();
            }
            catch
            {
                return diff.Xlink.ChangesetGuid.ToString();
            }
        }
    }
}
