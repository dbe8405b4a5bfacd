namespace Codice.CM.Common.Serialization
{
    using System;
    using System.Collections.Generic;
    // WARNING!!!!
    // IMPORTANT WARNING!!!!
    // Beware that all these methods can be used by other binaries using different
    // versions of the PlasticBinaryReader/PlasticBinaryWriter.
    // So, be extremely careful when modifying these methods, and consider:
    //  - What impact is going to have in the binaries of the previous version.
    //  - How to keep the backwards compatibility.
    //  - What impact is going to have in the binaries of the next (or previous) minor version.
    //  - How to keep the compatibility with binaries of the next minor version.
    //  - What impact is going to have in the binaries of the next major version.
    //  - How to keep the compatibility with binaries of the next major version.
    internal static class SerializeRevisionMerges
    {
        /// <summary>
        /// Layout: link count (or -1 for a null array), the distinct links, then the merge count
        /// and each merge referencing its link by id.
        /// </summary>
        internal static void Serialize(RevisionMerge[] revisionMerges, PlasticBinaryWriter bw)
        {
            if (revisionMerges == null)
            {
                bw.WriteInt32(-1);
                return;
            }

            // Links are written once each, even when many merges share them.
            ICollection<MergeLinkRealizationInfo> links = GetLinks(revisionMerges);
            bw.WriteInt32(links.Count);
            // The object manager is only built when there is at least one link to write.
            SerializedObjectManager serializatorLink = links.Count > 0 ?
                new SerializedObjectManager(null, false, false) : null;

            foreach (MergeLinkRealizationInfo link in links)
                WriteLink(link, bw, serializatorLink);

            // The merge count includes merges whose link was skipped by GetLinks; their link id is
            // still written.
            bw.WriteInt32(revisionMerges.Length);
            foreach (RevisionMerge revMerge in revisionMerges)
                WriteRevisionMerge(revMerge, bw);
        }

        internal static RevisionMerge[] Deserialize(PlasticBinaryReader br)
        {
            // A null reader yields an empty array, not null.
            if (br == null)
                return new RevisionMerge[0];

            int linksLength = br.ReadInt32();
            // -1 marks a null array on the writer side.
            if (linksLength == -1)
                return null;

            Dictionary<long, MergeLinkRealizationInfo> links =
                new Dictionary<long, MergeLinkRealizationInfo>();
            SerializedObjectManager serializatorLink = linksLength > 0 ?
                new SerializedObjectManager(null, false, false) : null;

            for (int i = 0; i < linksLength; i++)
            {
                MergeLinkRealizationInfo link = ReadLink(br, serializatorLink);
                // Add throws on a duplicate id; GetLinks on the writer side keeps ids unique.
                links.Add(link.Id, link);
            }

            int length = br.ReadInt32();
            // Zero merges give an empty array, distinct from the null case.
            if (length == 0)
                return new RevisionMerge[0];

            List<RevisionMerge> result = new List<RevisionMerge>();
            for (int i = 0; i < length; i++)
                result.Add(ReadRevisionMerge(br, links));

            return result.ToArray();
        }

        static void WriteRevisionMerge(RevisionMerge revMerge, PlasticBinaryWriter bw)
        {
            bw.WriteInt64(revMerge.SrcRevId);
            bw.WriteInt64(revMerge.DstRevId);
            bw.WriteInt16((short)revMerge.Type);
            // Only the link id is stored; the reader resolves it against the links read earlier.
            bw.WriteInt64(revMerge.Link.Id);
        }

        static void WriteLink(
            MergeLinkRealizationInfo link, PlasticBinaryWriter bw,
            SerializedObjectManager serializator)
        {
            serializator.SerializeRepObjectInfo(link, bw);
            bw.WriteInt64(link.IdLink);
            bw.WriteString(link.LinkName);
            serializator.SerializeChangesetInfo(
                link.SourceObject as ChangesetInfo, bw);
            serializator.SerializeChangesetInfo(
                link.DestinationObject as ChangesetInfo, bw);
            // The base changeset is optional and guarded by a presence flag.
            bw.WriteBool(link.BaseObject != null);
            if (link.BaseObject == null)
                return;
            serializator.SerializeChangesetInfo(
                link.BaseObject as ChangesetInfo, bw);
        }

        static RevisionMerge ReadRevisionMerge(
            PlasticBinaryReader br,
            Dictionary<long, MergeLinkRealizationInfo> links)
        {
            RevisionMerge result = new RevisionMerge();
            result.SrcRevId = br.ReadInt64();
            result.DstRevId = br.ReadInt64();
            result.Type = (MergeChangeType)br.ReadInt16();
            long idLink = br.ReadInt64();
            // An id not among the written links leaves Link null, as with links skipped by
            // GetLinks.
            links.TryGetValue(idLink, out result.Link);
            return result;
        }

        static MergeLinkRealizationInfo ReadLink(
            PlasticBinaryReader br, SerializedObjectManager serializator)
        {
            MergeLinkRealizationInfo link = new MergeLinkRealizationInfo();
            serializator.DeserializeRepObjectInfo(link, br);

            // A read object id of -5 makes this return null before the remaining link fields are
            // read.
            if (link.Id == -5)
                return null;

            link.IdLink = br.ReadInt64();
            link.LinkName = br.ReadString();
            link.SourceObject = serializator.DeserializeChangesetInfo(br)
                as ChangesetInfo;
            link.DestinationObject = serializator.DeserializeChangesetInfo(br)
                as ChangesetInfo;
            if (br.ReadBoolean())
                link.BaseObject = serializator.DeserializeChangesetInfo(br)
                    as ChangesetInfo;
            return link;
        }

        /// <summary>
        /// Collects each distinct link by id, in first-seen order of the dictionary values.
        /// </summary>
        static ICollection<MergeLinkRealizationInfo> GetLinks(RevisionMerge[] revisionMerges)
        {
            Dictionary<long, MergeLinkRealizationInfo> links =
                new Dictionary<long, MergeLinkRealizationInfo>();
            foreach (RevisionMerge revMerge in revisionMerges)
            {
                if (string.IsNullOrEmpty(revMerge.Link.LinkName)
                    && revMerge.Link.SourceObject == null
                    && revMerge.Link.DestinationObject == null)
                {
                    // This condition is intended to avoid merge links and source/target csets
                    // with no path. They're generated when a non-cset resource (changed in head/contributor)
                    // is identical to the one in the ancestor (so it's not marked as part of the merge)
                    continue;
                }
                if (links.ContainsKey(revMerge.Link.Id))
                {
                    continue;
                }
                links.Add(revMerge.Link.Id, revMerge.Link);
            }
            return links.Values;
        }
    }
}
