/*
 * Writes branch explorer objects to a PlasticBinaryWriter and reads them back from a
 * PlasticBinaryReader, using one fixed field order per object type. Every object starts with a
 * common header, followed by its own fields. References to changesets, links and branches are
 * stored only as guids, while sub-branch containers and sub-branches are written inline. The
 * Deserializer resolves those guids through Indexed lookups that the caller passes in. Those
 * lookups must already be filled: links for changesets, changesets for branches, and branches plus
 * changesets for labels. A null object or list is marked by a sentinel in its id or count slot,
 * and a null string by a marker string.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using System.Collections.ObjectModel;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    /// <summary>
    /// Serializer and Deserializer share the two sentinel constants declared at the end. Each write
    /// method has a read counterpart that must consume exactly the same fields, in the same order
    /// and with the same widths.
    /// </summary>
    class BrExSerialization
    {   
        internal static class Serializer
        {
            /// <summary>
            /// Writes the header, name, full name, hierarchy level, parent guid, the init and end
            /// dates as UTC ticks, the guids of the init and end date changesets, the head
            /// changeset guid, the sub-branch containers inline, the outgoing link guids, the
            /// changeset guids, two flags and the owner. DeserializeBrExBranch reads these back in
            /// exactly this order.
            /// </summary>
            internal static void SerializeBrExBranch(BrExBranch branch, 
                PlasticBinaryWriter bw)
            {
                if (branch == null)
                {
                    // A null branch writes only the Int64 sentinel in the slot where the object id
                    // would go. DeserializeBrExObject reads that id first and returns false, so
                    // the reader yields null without consuming anything more.
                    bw.WriteInt64(NUM_FOR_NULL_OBJECT);
                    return;
                }

                SerializeBrExObject(branch, bw);

                bw.WriteString(branch.Name);
                bw.WriteString(branch.FullName);
                bw.WriteInt32(branch.HierarchyLevel);
                
                SerializedObjectManager.SerializeGUID(branch.ParentId, bw);

                // Both dates go through ConvertDateTimeToTicks and are stored as UTC ticks. On
                // read, ConvertTicksToDateTime turns them back into local time.
                bw.WriteInt64(ConvertDateTimeToTicks(branch.InitDate));
                bw.WriteInt64(ConvertDateTimeToTicks(branch.EndDate));
                
                // SerializeGuid writes Guid.Empty for a missing changeset, so the slot is always
                // exactly one guid wide.
                SerializeGuid(branch.InitDateChangeset, bw);
                SerializeGuid(branch.EndDateChangeset, bw);

                SerializedObjectManager.SerializeGUID(branch.HeadChangesetId, bw);

                SerializeSubBranchContainers(branch.SubBranchContainers, bw);
                SerializeBrExLinks(branch.OutgoingLinks, bw);
                SerializeBrExChangesets(branch.Changesets, bw);

                bw.WriteBool(branch.IsWorkspaceBranch);
                bw.WriteBool(branch.JavaBrExIsHiddenBranch);

                SerializedSecurityObjectManager.SerializeSEID(branch.Owner, bw);
            }

            /// <summary>
            /// Writes the header, branch id, name, changeset guid, branch guid and owner.
            /// DeserializeBrExLabel resolves both guids through its changeset and branch indexes.
            /// </summary>
            internal static void SerializeBrExLabel(
                BrExLabel label,
                PlasticBinaryWriter bw)
            {
                if (label == null)
                {
                    bw.WriteInt64(NUM_FOR_NULL_OBJECT);
                    return;
                }

                SerializeBrExObject(label, bw);

                bw.WriteInt64(label.BranchId);
                bw.WriteString(label.Name);

                SerializeGuid(label.Changeset, bw);
                SerializeGuid(label.Branch, bw);

                SerializedSecurityObjectManager.SerializeSEID(label.Owner, bw);
            }

            /// <summary>
            /// Writes the NULL_FOR_STRING marker in place of a null string. DeserializeString turns
            /// an exact match of that marker back into null, so a stored string equal to the marker
            /// also reads back as null.
            /// </summary>
            static void SerializeString(string str, 
                PlasticBinaryWriter bw)
            {
                if (str == null)
                {
                    bw.WriteString(NULL_FOR_STRING);
                    return;
                }

                bw.WriteString(str);
            }

            /// <summary>
            /// A null interval writes only one empty guid, while a real one writes two. The reader
            /// stops after the first guid when it is empty, so both sides stay aligned. A real
            /// interval whose initial changeset is null is written like a null interval.
            /// </summary>
            static void SerializeChangesetInterval(BrExChangesetInterval csetInterval, 
                PlasticBinaryWriter bw)
            {
                if (csetInterval == null || csetInterval.InitialChangeset == null)
                {
                    SerializedObjectManager.SerializeGUID(Guid.Empty, bw);
                    return;
                }
                
                SerializeGuid(csetInterval.InitialChangeset, bw);
                SerializeGuid(csetInterval.FinalChangeset, bw);
            }

            /// <summary>
            /// Writes an Int32 count, or the sentinel when the collection is null, followed by each
            /// changeset's guid. An empty collection writes a count of 0 and reads back as an empty
            /// list, not as null.
            /// </summary>
            static void SerializeBrExChangesets(
                ReadOnlyCollection<BrExChangeset> explorerChangeset, 
                PlasticBinaryWriter bw)
            {
                if (explorerChangeset == null)
                {
                    bw.WriteInt32(NUM_FOR_NULL_OBJECT);
                    return;
                }

                bw.WriteInt32(explorerChangeset.Count);

                foreach (BrExChangeset cset in explorerChangeset)
                    SerializedObjectManager.SerializeGUID(cset.Guid, bw);
            }

            /// <summary>
            /// Uses the same count-then-guids layout as the changeset list. SerializeGuid writes
            /// Guid.Empty for a null link, and DeserializeExplorerLinks resolves each guid through
            /// the link index.
            /// </summary>
            static void SerializeBrExLinks(
                ReadOnlyCollection<BrExLink> links, 
                PlasticBinaryWriter bw)
            {
                if (links == null)
                {
                    bw.WriteInt32(NUM_FOR_NULL_OBJECT);
                    return;
                }

                bw.WriteInt32(links.Count);

                foreach (BrExLink link in links)
                    SerializeGuid(link, bw);
            }

            /// <summary>
            /// Writes a count, or the sentinel, and then each sub-branch inline rather than as a
            /// guid.
            /// </summary>
            static void SerializeBrExSubbranches(
                ReadOnlyCollection<BrExSubbranch> explorerSubBranch, 
                PlasticBinaryWriter bw)
            {
                if (explorerSubBranch == null)
                {
                    bw.WriteInt32(NUM_FOR_NULL_OBJECT);
                    return;
                }

                bw.WriteInt32(explorerSubBranch.Count);
                foreach (BrExSubbranch subbranch in explorerSubBranch)
                    SerializeBrExSubbranch(subbranch, bw);
            }

            /// <summary>
            /// Writes the array length, or the sentinel for a null array, and then each container
            /// inline. The reader sizes its array from this length.
            /// </summary>
            static void SerializeSubBranchContainers(
                SubBranchContainer[] subBranchContainer, 
                PlasticBinaryWriter bw)
            {
                if (subBranchContainer == null)
                {
                    bw.WriteInt32(NUM_FOR_NULL_OBJECT);
                    return;
                }

                bw.WriteInt32(subBranchContainer.Length);
                foreach(SubBranchContainer container in subBranchContainer)
                {
                    SerializeSubBranchContainer(container, bw);
                }
            }

            /// <summary>
            /// Accepts a boxed DateTime, which is converted to UTC before its ticks are taken. Any
            /// other value is unboxed as a long and treated as a UTC Windows file time; for
            /// example, a file time of 0 gives 504911232000000000 ticks. A boxed value of any other
            /// type fails the unboxing cast.
            /// </summary>
            static long ConvertDateTimeToTicks(object o)
            {
                if (o is DateTime)
                {
                    DateTime dt = (DateTime)o;
                    dt = dt.ToUniversalTime();
                    return dt.Ticks;
                }
                return DateTime.FromFileTimeUtc((long)o).Ticks;
            }

            /// <summary>
            /// Writes only the object's guid, or Guid.Empty for null, so the reader can resolve the
            /// reference through an index.
            /// </summary>
            static void SerializeGuid(BrExObject obj, PlasticBinaryWriter br)
            {
                if (obj == null)
                {
                    SerializedObjectManager.SerializeGUID(Guid.Empty, br);
                    return;
                }

                SerializedObjectManager.SerializeGUID(obj.Guid, br);
            }

            /// <summary>
            /// Writes a placeholder header, then the sub-branches inline, then the guids of the two
            /// date changesets. A null container writes the Int64 sentinel where the placeholder's
            /// id would be, and DeserializeEmptyBrExObjectForCompatibility turns that into null.
            /// </summary>
            static void SerializeSubBranchContainer(
                SubBranchContainer container,
                PlasticBinaryWriter bw)
            {
                if (container == null)
                {
                    bw.WriteInt64(NUM_FOR_NULL_OBJECT);
                    return;
                }

                // The placeholder keeps the layout of a full object header. Its id is 0, never the
                // sentinel, so the reader treats the container as present.
                SerializeEmptyObjectForCompatibility(bw);
                SerializeBrExSubbranches(container.SubBranches, bw);

                SerializeGuid(container.IniDateChangeset, bw);
                SerializeGuid(container.EndDateChangeset, bw);
            }

            /// <summary>
            /// Writes the header, object id, parent and branch guids, timestamp ticks, two layout
            /// indexes, owner, sub-branch depth, four flags, and then the incoming and outgoing
            /// link guid lists.
            /// </summary>
            internal static void SerializeBrExChangeset(
                BrExChangeset cset,
                PlasticBinaryWriter bw)
            {
                if (cset == null)
                {
                    bw.WriteInt64(NUM_FOR_NULL_OBJECT);
                    return;
                }

                SerializeBrExObject(cset, bw);

                bw.WriteInt64(cset.ObjectId);
                
                SerializedObjectManager.SerializeGUID(cset.ParentId, bw);
                SerializedObjectManager.SerializeGUID(cset.BranchId, bw);

                bw.WriteInt64(ConvertDateTimeToTicks(cset.TimeStamp));

                bw.WriteInt32(cset.CsetLayoutIndexInDate);
                bw.WriteInt32(cset.CsetLayoutTotalIndexesInDate);

                SerializedSecurityObjectManager.SerializeSEID(cset.Owner, bw);
                
                bw.WriteInt32(cset.SubBranchDepth);

                bw.WriteBool(cset.IsHead);
                bw.WriteBool(cset.IsRelevant);
                bw.WriteBool(cset.IsWorkspaceChangeset);
                bw.WriteBool(cset.IsCheckoutChangeset);

                SerializeBrExLinks(cset.IncomingLinks, bw);
                SerializeBrExLinks(cset.OutgoingLinks, bw);           
            }

            /// <summary>
            /// Writes the common header that every object writer puts first: the Int64 id, the
            /// guid, two replication source strings, the remote flag, and the source repository's
            /// server and name. Because the id slot comes first, it can double as the null marker.
            /// </summary>
            static void SerializeBrExObject(
                BrExObject explorerObject,
                PlasticBinaryWriter bw)
            {
                bw.WriteInt64(explorerObject.Id);

                SerializedObjectManager.SerializeGUID(explorerObject.Guid, bw);

                // Only changesets carry a replication source. Other objects write two empty
                // strings so every header has the same shape, and DeserializeBrExObject drops
                // those strings for non-changesets.
                if (explorerObject is BrExChangeset)
                {
                    BrExChangeset cset = explorerObject as BrExChangeset;
                    SerializeString(cset.ReplicationSource.Server, bw);
                    SerializeString(cset.ReplicationSource.Name, bw);
                }
                else
                {
                    SerializeString(string.Empty, bw);
                    SerializeString(string.Empty, bw);
                }

                bw.WriteBool(explorerObject.IsRemote);

                // Server is written before name in both string pairs, and the reader reads them in
                // that order.
                SerializeString(explorerObject.SourceRepInfo.Server, bw);
                SerializeString(explorerObject.SourceRepInfo.Name, bw);
            }

            /// <summary>
            /// Writes a header with the same field sequence as SerializeBrExObject but all default
            /// values: id 0, an empty guid, four empty strings and false. It stands where
            /// containers and sub-branches would have a header, and the reader reads it and
            /// discards it.
            /// </summary>
            static void SerializeEmptyObjectForCompatibility(
                PlasticBinaryWriter bw)
            {
                bw.WriteInt64(0);
                SerializedObjectManager.SerializeGUID(Guid.Empty, bw);
                SerializeString(string.Empty, bw);
                SerializeString(string.Empty, bw);
                bw.WriteBool(false);
                SerializeString(string.Empty, bw);
                SerializeString(string.Empty, bw);
            }

            /// <summary>
            /// Writes the header, the source and destination changeset ids, the merge type as one
            /// byte, the merge interval, the pending flag and the two changeset guids. The reader
            /// keeps only the guids.
            /// </summary>
            internal static void SerializeBrExLink(
                BrExLink link,
                PlasticBinaryWriter bw)
            {
                if (link == null)
                {
                    bw.WriteInt64(NUM_FOR_NULL_OBJECT);
                    return;
                }

                SerializeBrExObject(link, bw);

                // Here -1 marks a missing changeset, not the -5 sentinel. DeserializeBrExLink
                // reads both ids only to skip past them.
                if (link.SourceChangeset != null)
                    bw.WriteInt64(link.SourceChangeset.Id);
                else
                    bw.WriteInt64(-1);

                if (link.DestinationChangeset != null)
                    bw.WriteInt64(link.DestinationChangeset.Id);
                else
                    bw.WriteInt64(-1);

                // The cast keeps only the low byte, and the reader casts that byte back to
                // MergeType. A MergeType value therefore round-trips only if it fits in 0 to 255.
                bw.WriteByte((byte)link.MergeType);
                SerializeChangesetInterval(link.MergeInterval, bw);

                bw.WriteBool(link.Pending);

                SerializeGuid(link.SourceChangeset, bw);
                SerializeGuid(link.DestinationChangeset, bw);
            }

            /// <summary>
            /// Writes a placeholder header followed by the list of changeset guids. A null
            /// sub-branch writes the Int64 sentinel instead.
            /// </summary>
            static void SerializeBrExSubbranch(BrExSubbranch subBranch,
                PlasticBinaryWriter bw)
            {
                if (subBranch == null)
                {
                    bw.WriteInt64(NUM_FOR_NULL_OBJECT);
                    return;
                }

                SerializeEmptyObjectForCompatibility(bw);
                SerializeBrExChangesets(subBranch.Changesets, bw);
            }
        }

        /// <summary>
        /// Reads the stream written by Serializer, field by field in the same order. Links come
        /// back as SerializedBrExLink objects that hold raw changeset guids, so links can be read
        /// before the changesets that DeserializeBrExChangeset resolves against the link index.
        /// </summary>
        internal static class Deserializer
        {
            /// <summary>
            /// Builds an empty branch first so DeserializeBrExObject can fill in its header, and
            /// returns null if the header holds the sentinel. The remaining fields are read into
            /// locals in SerializeBrExBranch order and passed to Fill in a single call.
            /// </summary>
            internal static BrExBranch DeserializeBrExBranch(
                PlasticBinaryReader br,
                Indexed<BrExChangeset> indexedChangesets,
                Indexed<SerializedBrExLink> indexedLinks)
            {
                BrExBranch outputBrExBranch = BrExBranch.BrSerializationBuilder.BuildEmpty();

                if (!DeserializeBrExObject(br, outputBrExBranch))
                    return null;

                string name = br.ReadString();
                string fullName = br.ReadString();
                int hlLevel = br.ReadInt32();

                Guid parentId = 
                    SerializedObjectManager.DeserializeGUID(br);

                // Converts UTC ticks back to local time, mirroring the conversion done on write.
                DateTime branchCreationDate = ConvertTicksToDateTime(
                    br.ReadInt64());
                DateTime endDate = ConvertTicksToDateTime(br.ReadInt64());
                Guid initCsetSGuid = SerializedObjectManager.DeserializeGUID(br);
                Guid endCsetSGuid = SerializedObjectManager.DeserializeGUID(br);

                BrExChangeset initBrExChangeset = null;
                BrExChangeset endBrExChangeset = null;

                // A reference written as null arrives here as Guid.Empty and is passed to Get like
                // any other guid.
                initBrExChangeset = indexedChangesets.Get(initCsetSGuid);
                endBrExChangeset = indexedChangesets.Get(endCsetSGuid);

                Guid headChangesetId = SerializedObjectManager.DeserializeGUID(br);

                SubBranchContainer[] subBranchContainers=
                    DeserializeSubBranchContainers(br, indexedChangesets);
                List<BrExLink> outgoingLinks =
                    DeserializeExplorerLinks(br, indexedLinks);
                List<BrExChangeset> changesets =
                    DeserializeBrExChangesets(br, indexedChangesets);

                bool isWorkspaceBranch = br.ReadBoolean();
                bool javaBrExIsHiddenBranch = br.ReadBoolean();
                SEID owner = SerializedSecurityObjectManager.DeserializeSEID(br);

                BrExBranch.BrSerializationBuilder.Fill(
                    outputBrExBranch,
                    name,
                    fullName,
                    hlLevel,
                    parentId,
                    branchCreationDate,
                    endDate,
                    initBrExChangeset,
                    endBrExChangeset,
                    headChangesetId,
                    subBranchContainers,
                    outgoingLinks,
                    changesets,
                    isWorkspaceBranch,
                    javaBrExIsHiddenBranch,
                    owner);

                return outputBrExBranch;
            }

            internal static BrExChangeset DeserializeBrExChangeset(
                PlasticBinaryReader br,
                Indexed<SerializedBrExLink> indexedLinks)
            {
                BrExChangeset outputBrExChangeset =
                    BrExChangeset.CsetSerializationBuilder.BuildEmpty();

                if (!DeserializeBrExObject(br, outputBrExChangeset))
                    return null;

                // C# evaluates arguments left to right, so each read happens in the order
                // SerializeBrExChangeset wrote the fields. Reordering these arguments, or Fill's
                // parameters, would misread the stream.
                BrExChangeset.CsetSerializationBuilder.Fill(
                    outputBrExChangeset,
                    br.ReadInt64(),
                    SerializedObjectManager.DeserializeGUID(br),
                    SerializedObjectManager.DeserializeGUID(br),
                    ConvertTicksToDateTime(br.ReadInt64()),
                    br.ReadInt32(),
                    br.ReadInt32(),
                    SerializedSecurityObjectManager.DeserializeSEID(br),
                    br.ReadInt32(),
                    br.ReadBoolean(),
                    br.ReadBoolean(),
                    br.ReadBoolean(),
                    br.ReadBoolean(),
                    DeserializeExplorerLinks(br, indexedLinks),
                    DeserializeExplorerLinks(br, indexedLinks));

                return outputBrExChangeset;
            }

            /// <summary>
            /// Needs both the changeset index and the branch index filled. The branch guid is read
            /// before the owner but looked up after it, which does not move the stream.
            /// </summary>
            internal static BrExLabel DeserializeBrExLabel(
                PlasticBinaryReader br,
                Indexed<BrExBranch> indexedBranches,
                Indexed<BrExChangeset> indexedChangesets)
            {
                BrExLabel outputLabel =
                    BrExLabel.LabelSerializationBuilder.BuildEmpty();

                if (!DeserializeBrExObject(br, outputLabel))
                    return null;

                long branchId = br.ReadInt64();
                string name = br.ReadString();

                Guid changesetGuid = SerializedObjectManager.DeserializeGUID(br);
                BrExChangeset changeset = indexedChangesets.Get(changesetGuid);

                Guid branchGuid = SerializedObjectManager.DeserializeGUID(br);
                SEID owner = SerializedSecurityObjectManager.DeserializeSEID(br);

                BrExBranch branch = indexedBranches.Get(branchGuid);

                BrExLabel.LabelSerializationBuilder.Fill(
                    outputLabel,
                    branchId,
                    name,
                    changeset,
                    branch,
                    owner);

                return outputLabel;
            }

            /// <summary>
            /// Unlike the other readers, this one needs no index. It stores the source and
            /// destination changeset guids and the interval guids unresolved in the
            /// SerializedBrExLink.
            /// </summary>
            internal static SerializedBrExLink DeserializeBrExLink(
                PlasticBinaryReader br)
            {
                SerializedBrExLink outputBrExLink = new SerializedBrExLink();

                if (!DeserializeBrExObject(br, outputBrExLink))
                    return null;

                // These two reads consume the source and destination changeset ids only to keep
                // the stream aligned; the guids read below identify the changesets instead.
                br.ReadInt64();

                br.ReadInt64();

                MergeType linkType = (MergeType)br.ReadByte();
                outputBrExLink.SerializedMergeInterval = DeserializeChangesetInterval(br);
                bool isPending = br.ReadBoolean();

                outputBrExLink.SourceChangesetGuid =
                    SerializedObjectManager.DeserializeGUID(br);

                outputBrExLink.DestinationChangesetGuid =
                    SerializedObjectManager.DeserializeGUID(br);

                BrExLink.LinkSerializationBuilder.FillTypeAndPending(
                    outputBrExLink,
                    linkType,
                    isPending);

                return outputBrExLink;
            }

            /// <summary>
            /// Returns null when the placeholder's id slot holds the sentinel, which matches a null
            /// container on write. Otherwise it reads the sub-branches inline and resolves the two
            /// date changeset guids through the index.
            /// </summary>
            static SubBranchContainer DeserializeSubBranchContainer(
                PlasticBinaryReader br,
                Indexed<BrExChangeset> indexedChangesets)
            {
                if (!DeserializeEmptyBrExObjectForCompatibility(br))
                    return null;

                List<BrExSubbranch> subBranches =
                    DeserializeBrExSubbranches(br, indexedChangesets);

                Guid initDateCsetGuid = 
                    SerializedObjectManager.DeserializeGUID(br);

                BrExChangeset firstDateChangeset =
                    indexedChangesets.Get(initDateCsetGuid);

                Guid endDateCsetGuid = 
                    SerializedObjectManager.DeserializeGUID(br);

                BrExChangeset lastDateChangeset =
                    indexedChangesets.Get(endDateCsetGuid);

                // A null sub-branch list stays null instead of becoming an empty read-only
                // collection.
                return SubBranchContainer.ContainerSerializationBuilder.Build(
                    subBranches == null ? null : subBranches.AsReadOnly(),
                    firstDateChangeset,
                    lastDateChangeset);
            }

            /// <summary>
            /// Reads a placeholder header and then a changeset guid list. FromParams receives null
            /// when the list was written as null.
            /// </summary>
            static BrExSubbranch DeserializeBrExSubbranch(
                PlasticBinaryReader br,
                Indexed<BrExChangeset> indexedCsets)
            {
                if (!DeserializeEmptyBrExObjectForCompatibility(br))
                    return null;

                return BrExSubbranch.FromParams(
                    DeserializeBrExChangesets(br, indexedCsets));
            }

            /// <summary>
            /// Consumes a placeholder header and discards every value. It returns false only when
            /// the id slot holds the sentinel, in which case the writer wrote nothing further for
            /// that object.
            /// </summary>
            static bool DeserializeEmptyBrExObjectForCompatibility(
                PlasticBinaryReader br)
            {
                long objId = br.ReadInt64();

                if (objId == NUM_FOR_NULL_OBJECT)
                    return false;

                SerializedObjectManager.DeserializeGUID(br);
                DeserializeString(br);
                DeserializeString(br);
                br.ReadBoolean();
                DeserializeString(br);
                DeserializeString(br);
                return true;
            }

            /// <summary>
            /// Reads the common header. When the id equals the sentinel it returns false without
            /// touching output, and the caller then returns null.
            /// </summary>
            static bool DeserializeBrExObject(
                PlasticBinaryReader br,
                BrExObject output)
            {
                // The int sentinel -5 is widened to long for this comparison, which matches the
                // Int64 sentinel written by the null branch of each object writer.
                long objId = br.ReadInt64();

                if (objId == NUM_FOR_NULL_OBJECT)
                    return false;

                Guid guid =
                    SerializedObjectManager.DeserializeGUID(br);

                string repInfoServer = DeserializeString(br);
                string repInfoRepName = DeserializeString(br);

                // For non-changesets the two strings just read are discarded.
                if (output is BrExChangeset)
                {
                    // The arguments are name first and server second, which is the reverse of the
                    // order the strings were read.
                    RepositorySpec replicationSource =
                        RepositorySpec.BuildFromNameAndResolvedServer(
                            repInfoRepName, repInfoServer);

                    BrExChangeset.CsetSerializationBuilder.FillReplicationSource(
                        output as BrExChangeset,
                        replicationSource);
                }

                bool isRemote = br.ReadBoolean();
                string originalServer = DeserializeString(br);
                string originalName = DeserializeString(br);
                // Only the server and name were stored, so the rebuilt repository info gets an
                // invalid rep id, an empty guid and the VCS type.
                RepositoryInfo srcInfo =  new RepositoryInfo(RepId.Invalid,
                    originalName, originalServer, Guid.Empty, RepositoryType.VCS);

                BrExObject.ObjSerializationBuilder.FillBrExObject(
                    output,
                    objId,
                    guid,
                    isRemote,
                    srcInfo );

                return true;
            }

            static SerializedChangesetInterval DeserializeChangesetInterval(PlasticBinaryReader br)
            {
                Guid initialChangesetGuid =
                    SerializedObjectManager.DeserializeGUID(br);

                if (initialChangesetGuid == Guid.Empty)
                    return null;

                // Holds the raw guids only; no changeset lookup happens here.
                SerializedChangesetInterval output = new SerializedChangesetInterval();

                output.InitialChangesetGuid = initialChangesetGuid;

                output.FinalChangesetGuid =
                    SerializedObjectManager.DeserializeGUID(br);

                return output;
            }

            /// <summary>
            /// Reads an Int32 count, where the sentinel means null. Otherwise it reads that many
            /// guids and adds whatever Get returns for each, so positions follow the written order.
            /// For example, a count of 2 reads two guids and returns a two-element list.
            /// </summary>
            static List<BrExChangeset> DeserializeBrExChangesets(
                PlasticBinaryReader br,
                Indexed<BrExChangeset> indexedChangesets)
            {
                int count = br.ReadInt32();
                if (count == NUM_FOR_NULL_OBJECT)
                    return null;

                List<BrExChangeset> output = new List<BrExChangeset>();

                for(int i = 0; i < count; i++)
                {
                    Guid changesetGuid =
                        SerializedObjectManager.DeserializeGUID(br);

                    output.Add(indexedChangesets.Get(changesetGuid));
                }

                return output;
            }

            /// <summary>
            /// An array slot is null wherever a container was written as null, because
            /// DeserializeSubBranchContainer returns null for the sentinel.
            /// </summary>
            static SubBranchContainer[] DeserializeSubBranchContainers(
                PlasticBinaryReader br,
                Indexed<BrExChangeset> indexedChangesets)
            {
                int count = br.ReadInt32();
                if (count == NUM_FOR_NULL_OBJECT)
                    return null;

                SubBranchContainer[] output = new SubBranchContainer[count];

                for(int i = 0; i < count; i++)
                {
                    output[i] = DeserializeSubBranchContainer(
                        br,
                        indexedChangesets);
                }

                return output;
            }

            /// <summary>
            /// string.Equals is ordinal and case-sensitive, so only an exact match of the marker
            /// becomes null.
            /// </summary>
            static string DeserializeString(PlasticBinaryReader br)
            {
                string val = br.ReadString();
    
                if (val.Equals(NULL_FOR_STRING))
                    return null;

                return val;
            }

            /// <summary>
            /// new DateTime(ticks) has Unspecified kind, which ToLocalTime treats as UTC, so the
            /// UTC ticks from ConvertDateTimeToTicks come back as local time. A value that was a
            /// file time on write also comes back as a DateTime.
            /// </summary>
            static DateTime ConvertTicksToDateTime(long ticks)
            {
                return new DateTime(ticks).ToLocalTime();
            }

            /// <summary>
            /// Resolves each guid through the SerializedBrExLink index and stores the result as a
            /// BrExLink. The capacity is preset to the count that was read.
            /// </summary>
            static List<BrExLink> DeserializeExplorerLinks(
                PlasticBinaryReader br,
                Indexed<SerializedBrExLink> indexedLinks)
            {
                int count = br.ReadInt32();
                if (count == NUM_FOR_NULL_OBJECT)
                    return null;

                List<BrExLink> output = new List<BrExLink>(count);

                for (int i = 0; i < count; i++)
                {
                    Guid linkGuid =
                        SerializedObjectManager.DeserializeGUID(br);

                    output.Add(indexedLinks.Get(linkGuid));
                }

                return output;
            }

            /// <summary>
            /// Reads a count, or the sentinel for null, and then each sub-branch inline. Elements
            /// are null wherever a sub-branch was written as null.
            /// </summary>
            static List<BrExSubbranch> DeserializeBrExSubbranches(
                PlasticBinaryReader br,
                Indexed<BrExChangeset> indexedCsets)
            {
                int count = br.ReadInt32();
                if (count == NUM_FOR_NULL_OBJECT)
                    return null;

                List<BrExSubbranch> output = new List<BrExSubbranch>(count);

                for (int i = 0; i < count; i++)
                {
                    output.Add(DeserializeBrExSubbranch(br, indexedCsets));
                }

                return output;
            }
        }

        /// <summary>
        /// Written in place of an Int64 object id or an Int32 count to mark null. Every reader
        /// checks for it before reading anything further for that object or list.
        /// </summary>
        const int NUM_FOR_NULL_OBJECT = -5;
        /// <summary>
        /// Written in place of a null string; DeserializeString maps it back to null.
        /// </summary>
        const string NULL_FOR_STRING = "NULL";
    }
}
