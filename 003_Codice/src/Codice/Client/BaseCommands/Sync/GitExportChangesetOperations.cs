/*
 * Builds the `GitCommit` for a changeset from sync storage mappings: the author name, the comment,
 * the local timestamp, the parent sha and one merge sha per merge source. It also converts
 * downloaded symlink files in place.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitExportChangesetOperations
    {
        public static GitCommit BuildGitCommit(
            SyncStorage readonlyStorage,
            ChangesetInfo changeset,
            List<long> merges)
        {
            string gitUser = UserInfo.Get().GetNameFromSeidOnDefaultServer(changeset.Owner);

            // This resolves only if the parent changeset was exported and mapped earlier.
            string parent = readonlyStorage.GetChangesetMapping(changeset.ParentId);

            GitCommit result = new GitCommit(
                gitUser,
                changeset.Comment,
                GetForeignDateTime(changeset),
                null,
                parent);

            // Storage may add extra stored Git commit information to the commit after
            // construction.
            readonlyStorage.ReadExtendedGitCommitInfo(changeset.ChangesetId, result);

            if (merges == null || merges.Count == 0)
                return result;

            foreach (long cset in merges)
            {
                // Merge parents are added in the order of `merges`, each through its own mapping
                // lookup.
                result.AddMerge(readonlyStorage.GetChangesetMapping(cset));
            }

            return result;
        }

        /// <summary>
        /// A null list is ignored. Otherwise each path is converted in place.
        /// </summary>
        public static void ConvertSymlinks(List<string> symlinks)
        {
            if (symlinks == null)
                return;

            foreach (string symlink in symlinks)
                SymlinkConverter.ConvertEncodingFromUnicodeToAscii(symlink);
        }

        static DateTime GetForeignDateTime(ChangesetInfo changeset)
        {
            return changeset.LocalTimeStamp;
        }
    }
}
