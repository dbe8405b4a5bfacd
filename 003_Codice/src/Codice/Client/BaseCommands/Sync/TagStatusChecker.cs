/*
 * Decides, for one sync run, which repository markers to push and which foreign tags to pull.
 * CalculateTagStatus indexes the foreign tags by name, then matches them against the markers that
 * TagReferenceMapper found without a stored mapping. Each match is settled here and removed from
 * both sides. The markers left over are to be pushed, and the foreign tags left over are split by
 * whether SyncStorage maps their revision to a changeset. Conflicts are logged and reported
 * through the ICmdNotifier.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.LogWrapper;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class TagStatusChecker
    {
        internal TagStatusChecker(
            RepositoryInfo repInfo,
            SyncStorage storage,
            ICmdNotifier notifier)
        {
            mSyncStorage = storage;
            mNotifier = notifier;
            // The mapper queries the server for markers while it is being built, so creating a
            // checker costs a server round trip.
            mTagReferenceMapper = new TagReferenceMapper(repInfo, storage);
        }

        internal TagStatusList CalculateTagStatus(
            IList<ForeignReference> tags)
        {
            TagStatusList result = new TagStatusList();

            Dictionary<string, ForeignReference> foreignTagsCache =
                BuildForeignTagsCache(tags);

            // MarkersToPush is the mapper's own list, so the removals below also change what the
            // mapper returns later.
            result.MarkersToPush = mTagReferenceMapper.GetMarkersWithoutMapping();

            // Walks backwards so that RemoveAt does not shift the entries still to be visited.
            for (int i = result.MarkersToPush.Count - 1; i >= 0 ; i--)
            {
                string markerName = TagReferenceMapper.GetNameToExport(
                    result.MarkersToPush[i].Name);

                if (!foreignTagsCache.ContainsKey(markerName))
                    continue;

                MarkerInfo thisTagMarker = result.MarkersToPush[i];
                ForeignReference relatedTag = foreignTagsCache[markerName];

                // A matched marker leaves the push list and its tag leaves the cache whether or
                // not the changesets agree, so a name clash is neither pushed nor pulled.
                result.MarkersToPush.RemoveAt(i);
                foreignTagsCache.Remove(markerName);

                // Looks up the foreign revision recorded for the marker's changeset; only an exact
                // match with the tag's revision counts as the same tag.
                string appliedChangeset = mSyncStorage.GetChangesetMapping(
                    thisTagMarker.Changeset);

                if (!ForeignRevision.IsNullOrEmpty(appliedChangeset) && 
                    appliedChangeset.Equals(relatedTag.Revision))
                {
                    // The Unity VCS tag and the git tag point to the same changeset
                    // so, they share the same foreign reference, the Unity VCS tag won't be pushed
                    mLog.InfoFormat(
                        "Tag '{0}' is already applied in Unity VCS & Git ({1})",
                        thisTagMarker.Name, appliedChangeset);

                    mTagReferenceMapper.SaveTagMapping(thisTagMarker);
                    continue;
                }

                mLog.WarnFormat(
                    "Tag '{0}' was dicarded because it already exists in Unity VCS & Git " +
                        "applied to different changesets ({1} - {2})",
                    thisTagMarker.Name, thisTagMarker.Changeset, relatedTag.Revision);

                NotifyMessage(
                    "The label '{0}' exists in Unity VCS & Git but it is applied to different changesets",
                    thisTagMarker.Name);
            }

            foreach (ForeignReference foreignRef in foreignTagsCache.Values)
            {
                // A tag whose name already maps to a marker exists on both sides and needs
                // nothing.
                if (mTagReferenceMapper.ExistMarker(foreignRef.Name))
                    continue;

                // This overload maps a foreign revision back to a changeset id, and -1 means the
                // revision has no mapped changeset yet.
                long csetId = mSyncStorage.GetChangesetMapping(foreignRef.Revision);

                // Tags on revisions with no mapped changeset go to PossibleTagBranch; tags on
                // mapped revisions go to TagsToPull.
                if (csetId == -1)
                {
                    mLog.InfoFormat(
                        "Tag '{0}' -> {1} will be pulled",
                        foreignRef.Name, foreignRef.Revision);

                    result.PossibleTagBranch.Add(foreignRef);
                    continue;
                }

                mLog.InfoFormat(
                    "Tag '{0}' -> {1} ({2}) will be pulled",
                    foreignRef.Name, foreignRef.Revision, csetId);

                result.TagsToPull.Add(foreignRef);
            }

            return result;
        }

        void NotifyMessage(string msg, params string[] args)
        {
            mNotifier.NotifyMessage(string.Format(msg, args));
        }

        Dictionary<string, ForeignReference> BuildForeignTagsCache(IList<ForeignReference> tags)
        {
            Dictionary<string, ForeignReference> result = new Dictionary<string, ForeignReference>();

            foreach (ForeignReference tag in tags)
            {
                // Keeps the first tag for each name; later tags with the same name are logged and
                // dropped.
                if (result.ContainsKey(tag.Name))
                {
                    mLog.WarnFormat(
                        "There is already a tag in the references cache whose escaped name is [{0}]. "+
                        "Won't be added again.", tag.Name);
                    continue;
                }

                result.Add(tag.Name, tag);
            }

            return result;
        }

        ICmdNotifier mNotifier;
        TagReferenceMapper mTagReferenceMapper;
        SyncStorage mSyncStorage;

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
