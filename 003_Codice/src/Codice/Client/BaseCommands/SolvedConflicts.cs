/*
 * Folds a merge result's solved directory conflicts into a caller-owned list. An equal entry
 * already in the list is kept, unless the solved conflict is a ClientWritableXlinkConflict, in
 * which case it replaces that entry. A solved conflict with no equal entry is appended.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands
{
    public static class SolvedConflicts
    {
        public static void Update(
            MergeResult result, IList resolvedConflicts)
        {
            if (result == null ||
                result.ResultConflicts == null)
                return;

            IList solvedDirectoryConflicts =
                result.ResultConflicts.GetSolvedDirectoryConflicts();

            // With no solved directory conflicts the list is left unchanged.
            if (solvedDirectoryConflicts.Count == 0)
                return;

            DirectoryConflict resolvedDirConflict;

            ClientWritableXlinkConflict clientWritableXlinkConflict;

            bool bChanged = false;

            foreach (DirectoryConflict solvedDirConflict in
                solvedDirectoryConflicts)
            {
                bChanged = false;

                // Stops at the first equal entry, so only that entry can be replaced even if later
                // entries are equal too.
                for (int i = 0; i < resolvedConflicts.Count; i++)
                {
                    resolvedDirConflict =
                        resolvedConflicts[i] as DirectoryConflict;

                    if (!resolvedDirConflict.Equals(solvedDirConflict))
                        continue;

                    clientWritableXlinkConflict =
                        solvedDirConflict as ClientWritableXlinkConflict;

                    // Only the client writable xlink type replaces the existing entry, which
                    // carries its client-side merge data into the list.
                    if (clientWritableXlinkConflict != null)
                    {
                        resolvedConflicts[i] = clientWritableXlinkConflict;
                    }

                    bChanged = true;
                    break;
                }

                // Appended items are also scanned by later iterations, since
                // resolvedConflicts.Count is read on every pass.
                if (bChanged)
                    continue;

                resolvedConflicts.Add(solvedDirConflict);
            }
        }
    }
}
