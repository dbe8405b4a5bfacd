/*
 * Applies Git tags to Plastic as markers. For each tag it resolves the tagged commit to a
 * changeset through SyncStorage. The commit is the extended info's target sha when the puller
 * returns that info, and the tag's own revision otherwise. Tags whose commit has no changeset
 * mapping are logged and skipped. An existing marker with the tag's name is moved to the
 * changeset; otherwise a new marker is created and its mapping saved.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    public static class GitTagPuller
    {
        /// <summary>
        /// The Plastic operations this class needs, kept behind an interface so the caller supplies
        /// them.
        /// </summary>
        public interface IPlasticOperations
        {
            MarkerInfo GetMarker(string name);
            void MarkChangeset(long markerId, long csetId);
            MarkerInfo CreateMarker(string name, long csetId);
            MarkerInfo CreateMarker(string name, long csetId, string comment, ulong timestamp, string owner);
        }

        public static void PullTags(
            SyncStorage storage,
            IList<ForeignReference> tags,
            GitPuller puller,
            IPlasticOperations plasticOperations)
        {
            if (tags.Count == 0)
                return;

            foreach (ForeignReference tag in tags)
            {
                PullTag(storage, tag, puller, plasticOperations);
            }
        }

        static void PullTag(
            SyncStorage storage,
            ForeignReference tag,
            GitPuller puller,
            IPlasticOperations plasticOperations)
        {
            // When no extended info is returned, the tag's revision itself is treated as the
            // commit to look up.
            GitTagExtendedInfo tagExtendedInfo = puller.GetTagExtendedInfo(tag.Revision);
            long csetMapping = storage.GetChangesetMapping(
                tagExtendedInfo == null ? tag.Revision : tagExtendedInfo.TargetSha);

            // A mapping of -1 means the commit has no changeset, so the tag cannot be applied.
            if (csetMapping == -1)
            {
                mLog.WarnFormat(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.BisyncTagCannotBeApplied),
                    tag.Name, tag.Revision);
                return;
            }

            MarkerInfo marker = plasticOperations.GetMarker(tag.Name);

            // An existing marker is only re-pointed; no tag mapping is saved in this branch.
            if (marker != null)
            {
                plasticOperations.MarkChangeset(marker.Id, csetMapping);
                return;
            }

            MarkerInfo newMarker = CreateMarker(tag, tagExtendedInfo, csetMapping, plasticOperations);

            // Saves the changeset reported by the created marker, not csetMapping directly.
            storage.SaveTagMapping(newMarker.Id, tag.Name, newMarker.Changeset);
        }

        static MarkerInfo CreateMarker(
            ForeignReference tag,
            GitTagExtendedInfo tagExtendedInfo,
            long csetId,
            IPlasticOperations plasticOperations)
        {
            // Without extended info the marker gets only a name and changeset. Otherwise the
            // comment passes through ImportComment.GetComment, the timestamp is cast to ulong, and
            // the owner is kept.
            if (tagExtendedInfo == null)
                return plasticOperations.CreateMarker(tag.Name, csetId);

            return plasticOperations.CreateMarker(
                tag.Name,
                csetId,
                ImportComment.GetComment(tagExtendedInfo.Comment),
                (ulong)tagExtendedInfo.TimeStamp,
                tagExtendedInfo.Owner);
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
