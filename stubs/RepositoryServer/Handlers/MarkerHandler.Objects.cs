// STAND-IN: the label calls of the stand-in repository server (stubs/RepositoryServer): create,
// rename, move (MarkChangeset), delete, look up and list labels. A label's Changeset is a
// changeset number.
using System;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class MarkerHandler
    {
        public MarkerInfo CreateMarker(
            uint orgId, RepId repId, MarkerInfo mkInfo, SEID author,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                CheckNameIsFree(rep, mkInfo.Name);
                GetChangeset(rep, mkInfo.Changeset);

                MarkerInfo label = rep.NewObject(new MarkerInfo(), user);
                label.Name = mkInfo.Name;
                label.Changeset = mkInfo.Changeset;
                label.Comment = mkInfo.Comment;
                rep.Labels.Add(label);
                return label;
            }
        }

        public void DeleteMarker(
            uint orgId, RepId repId, long markerId, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                rep.Labels.Remove(GetLabel(rep, markerId));
                rep.AttributeValues.RemoveAll(v => v.SourceObject.Id == markerId);
            }
        }

        public void RenameMarker(
            uint orgId, RepId repId, long markerId, string newName,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                MarkerInfo label = GetLabel(rep, markerId);
                CheckNameIsFree(rep, newName);
                label.Name = newName;
            }
        }

        public void MarkChangeset(
            uint orgId, RepId repId, long markerId, long csetId,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                MarkerInfo label = GetLabel(rep, markerId);
                label.Changeset = GetChangeset(rep, csetId).ChangesetId;
            }
        }

        public MarkerInfo GetMarkerInfo(
            uint orgId, RepId repId, long markerId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).Labels.Find(l => l.Id == markerId);
        }

        public MarkerInfo GetMarkerInfoByName(
            uint orgId, RepId repId, string markerName, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindLabel(markerName);
        }

        public MarkerInfo[] GetMarkerList(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).Labels.ToArray();
        }

        static void CheckNameIsFree(RepositoryData rep, string name)
        {
            if (rep.FindLabel(name) != null)
                throw new CmException("MK_ALREADY_EXISTS", name);
        }

        static MarkerInfo GetLabel(RepositoryData rep, long markerId)
        {
            MarkerInfo label = rep.Labels.Find(l => l.Id == markerId);
            if (label == null)
                throw new CmException("LB_NOT_FOUND");
            return label;
        }

        static ChangesetInfo GetChangeset(RepositoryData rep, long number)
        {
            ChangesetInfo cset = rep.FindChangeset(number);
            if (cset == null)
                throw new CmException("CHANGESET_DOESNTEXIST", number);
            return cset;
        }
    }
}
