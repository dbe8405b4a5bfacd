/*
 * Encodes query requests and their typed results for the binary plastic protocol and decodes them
 * again. A byte version decides which trailing fields and encodings are present. A query is
 * written as its repositories, object name and type, then a tree of nested conditions and
 * predicates whose leaf values carry a one-byte type tag. Version 0 stops after that tree, and
 * later versions append limit, offset and ordering. A result starts with its object type byte,
 * which the reader uses to pick the matching decoder. Most array encoders follow one pattern: a
 * count, the entries written through a SerializedObjectManager, and then an SEID index table that
 * the readers decode last and use to resolve each entry's Owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Holds no mutable state. Each array method builds its own SerializedObjectManager and SEID
    /// dictionary per call, so nothing carries over from one call to the next.
    /// </summary>
    public static class QuerySerialization
    {
        /// <summary>
        /// Wire layout, in order: an Int32 repository count, that many strings, the object name, an
        /// object type byte and the condition tree. Version 1 and up then add a UInt32 limit, a
        /// UInt32 offset, the order-by field name, a field type byte and an order type byte.
        /// DeserializeQuery reads in exactly this order, so a new field must be appended after the
        /// last version-gated one and gated on a higher version.
        /// </summary>
        public static void SerializeQuery(Query q, PlasticBinaryWriter writer, byte version)
        {
            // A null repository list is sent as count 0, so it decodes as an empty ArrayList
            // rather than null.
            int size = (q.Repositories == null) ? 0 : q.Repositories.Count;
            writer.WriteInt32(size);

            if (size > 0)
            {
                // There is no null marker per entry, so a null repository name goes out as an
                // empty string and reads back as "".
                foreach (string repo in q.Repositories)
                    writer.WriteString((repo == null) ? string.Empty : repo);
            }

            // A null object name is written as an empty string for the same reason.
            writer.WriteString((q.ObjectName == null) ? string.Empty : q.ObjectName);
            // Only one byte of ObjectType is sent, and the reader casts that byte straight back to
            // EnumQueryObjectType.
            writer.WriteByte((byte)q.ObjectType);

            // The root also gets its null flag, so a query with no conditions costs a single
            // Boolean here.
            SerializeGenericCondition(q.Conditions, writer);

            // With version 0 the message ends after the conditions. DeserializeQuery, given the
            // same version, stops at the same point.
            if (version == 0)
                return;

            // Limit and Offset are sent as unsigned 32-bit values.
            writer.WriteUInt32(q.Limit);
            writer.WriteUInt32(q.Offset);
            // A null order-by field name is sent as an empty string.
            writer.WriteString(q.OrderByFieldName == null ? string.Empty : q.OrderByFieldName);
            writer.WriteByte((byte)q.OrderByFieldType);
            writer.WriteByte((byte)q.OrderByType);
        }

        /// <summary>
        /// Mirrors SerializeQuery. Nothing in the stream says whether the paging fields follow, so
        /// both sides must pass the same version. For example, a version 1 message read with
        /// version 0 leaves the limit, offset and ordering bytes unread in the stream.
        /// </summary>
        public static Query DeserializeQuery(PlasticBinaryReader reader, byte version)
        {
            int size = ReadCount(reader);

            Query result = new Query();
            // A fresh list is created even when size is 0.
            result.Repositories = new ArrayList();
            for (int i = 0; i < size; i++)
            {
                result.Repositories.Add(reader.ReadString());
            }

            result.ObjectName = reader.ReadString();
            result.ObjectType = (EnumQueryObjectType)reader.ReadByte();
            result.Conditions = DeserializeGenericCondition(reader);

            // When this early return is taken, Limit, Offset and the ordering fields keep whatever
            // values new Query() gave them.
            if (version == 0)
                return result;

            result.Limit = reader.ReadUInt32();
            result.Offset = reader.ReadUInt32();
            result.OrderByFieldName = reader.ReadString();
            result.OrderByFieldType = (EnumQueryAttributeType)reader.ReadByte();
            result.OrderByType = (OrderType)reader.ReadByte();

            return result;
        }

        /// <summary>
        /// Each node starts with a Boolean that is true for null. A non-null node adds a tag byte
        /// and then its body: IS_CONDITION for a Condition, IS_PREDICATE otherwise. Anything that
        /// is not a Condition is cast to Predicate, so any other GenericCondition subtype throws
        /// InvalidCastException here.
        /// </summary>
        static void SerializeGenericCondition(GenericCondition cond, PlasticBinaryWriter writer)
        {
            if (cond == null)
            {
                writer.WriteBool(true);
            }
            else
            {
                writer.WriteBool(false);

                if (cond is Condition)
                {
                    writer.WriteByte(IS_CONDITION);
                    SerializeCondition((Condition)cond, writer);
                }
                else
                {
                    writer.WriteByte(IS_PREDICATE);
                    SerializePredicate((Predicate)cond, writer);
                }
            }
        }

        /// <summary>
        /// Reads the null flag and the tag written by SerializeGenericCondition. Any tag other than
        /// IS_CONDITION is decoded as a predicate.
        /// </summary>
        static GenericCondition DeserializeGenericCondition(PlasticBinaryReader reader)
        {
            bool bIsNull = reader.ReadBoolean();

            if (bIsNull)
            {
                return null;
            }
            else
            {
                byte type = reader.ReadByte();

                if (type == IS_CONDITION)
                {
                    return DeserializeCondition(reader);
                }
                else
                    return DeserializePredicate(reader);
            }
        }

        /// <summary>
        /// Writes the body of a Condition: IsParented, IsNegated, the child count, and each child
        /// through SerializeGenericCondition, which recurses back here for nested conditions. The
        /// operator count and operator strings come last. Conditions and Operators are read for
        /// Count, so both must be non-null. Children and operators carry separate counts, and
        /// nothing here ties their lengths together.
        /// </summary>
        internal static void SerializeCondition(Condition cond, PlasticBinaryWriter writer)
        {
            writer.WriteBool(cond.IsParented);
            writer.WriteBool(cond.IsNegated);

            writer.WriteInt32(cond.Conditions.Count);
            foreach (GenericCondition c in cond.Conditions)
            {
                SerializeGenericCondition(c, writer);
            }

            writer.WriteInt32(cond.Operators.Count);
            foreach (string op in cond.Operators)
            {
                writer.WriteString(op);
            }
        }

        /// <summary>
        /// Reads SerializeCondition's layout without recursion. current is the node being filled,
        /// pending counts its unread children, and the stacks save a parent and its remaining count
        /// on entering a child. Example: root children are [predicate, condition holding one
        /// predicate]. The header gives pending 2. The predicate is read, leaving pending 1. The
        /// child is pushed with parent pending 0, and its own header gives pending 1. Its predicate
        /// is read, leaving 0, and its operators are read. The pop restores the root with pending
        /// 0, and the root's operators are read before it is returned.
        /// </summary>
        internal static Condition DeserializeCondition(PlasticBinaryReader reader)
        {
            Condition result = new Condition();

            Stack<Condition> parents = new Stack<Condition>();
            Stack<int> parentsPending = new Stack<int>();

            Condition current = result;
            // Reads IsParented, IsNegated and the child count, and leaves Conditions empty for the
            // loop to fill.
            int pending = DeserializeConditionHeader(current, reader);

            while (true)
            {
                if (pending > 0)
                {
                    pending--;

                    // Repeats DeserializeGenericCondition's null flag and tag inline, so a nested
                    // condition is handled by the stacks instead of a recursive call.
                    if (reader.ReadBoolean())
                    {
                        // A null child still takes a slot, so child positions match the writer's
                        // list.
                        current.Conditions.Add(null);
                        continue;
                    }

                    // Any tag other than IS_CONDITION is read as a predicate, the same as in
                    // DeserializeGenericCondition.
                    if (reader.ReadByte() != IS_CONDITION)
                    {
                        current.Conditions.Add(DeserializePredicate(reader));
                        continue;
                    }

                    // The child is added to its parent before its own body is read, so children
                    // keep the order in which they appear in the stream.
                    Condition child = new Condition();
                    current.Conditions.Add(child);

                    // The parent's remaining count is saved alongside it. After the child's
                    // operators are read, the pops restore both, and the loop continues with the
                    // parent's next child.
                    parents.Push(current);
                    parentsPending.Push(pending);

                    current = child;
                    pending = DeserializeConditionHeader(current, reader);
                    continue;
                }

                // All children of current have been read, and its operators follow directly in the
                // stream, where SerializeCondition wrote them after the last child.
                int size = ReadCount(reader);
                current.Operators = new List<string>();
                for (int i = 0; i < size; i++)
                {
                    current.Operators.Add(reader.ReadString());
                }

                // An empty stack means current is the root, whose operators are the last bytes of
                // the tree.
                if (parents.Count == 0)
                    return result;

                current = parents.Pop();
                pending = parentsPending.Pop();
            }
        }

        /// <summary>
        /// Used for the root and for every nested condition. The returned count seeds the pending
        /// counter in DeserializeCondition.
        /// </summary>
        static int DeserializeConditionHeader(Condition cond, PlasticBinaryReader reader)
        {
            cond.IsParented = reader.ReadBoolean();
            cond.IsNegated = reader.ReadBoolean();

            int size = ReadCount(reader);
            cond.Conditions = new List<GenericCondition>();
            return size;
        }

        /// <summary>
        /// Every count read by this class passes through here. A negative length from the stream
        /// raises ArgumentOutOfRangeException instead of silently skipping a loop, and a count of 0
        /// gives an empty collection.
        /// </summary>
        static int ReadCount(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            return count;
        }

        /// <summary>
        /// Predicate layout: IsParented, IsNegated, the field name, a field type byte, the operator
        /// string, then the two operand values, each with its own null flags. FieldName and
        /// Operator are passed as they are, unlike the query-level strings, which map null to
        /// empty.
        /// </summary>
        internal static void SerializePredicate(Predicate pred, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pred.IsParented);
            writer.WriteBool(pred.IsNegated);

            writer.WriteString(pred.FieldName);
            writer.WriteByte((byte)pred.FieldType);
            writer.WriteString(pred.Operator);

            SerializePredicateValue(pred.Object1, writer);
            SerializePredicateValue(pred.Object2, writer);
        }

        internal static Predicate DeserializePredicate(PlasticBinaryReader reader)
        {
            // Built with null values, then filled from the stream in the same order as the writer.
            Predicate result = new Predicate(null, null);

            result.IsParented = reader.ReadBoolean();
            result.IsNegated = reader.ReadBoolean();

            result.FieldName = reader.ReadString();
            result.FieldType = (EnumQueryAttributeType)reader.ReadByte();
            result.Operator = reader.ReadString();
            result.Object1 = DeserializePredicateValue(reader);
            result.Object2 = DeserializePredicateValue(reader);

            return result;
        }

        /// <summary>
        /// Uses three null flags: one for the whole value, then one each before QueryValue and
        /// SolvedValue. For example, a value whose QueryValue is "main" and whose SolvedValue is
        /// null is written as false, false, IS_STRING, "main", true.
        /// </summary>
        internal static void SerializePredicateValue(PredicateValue pValue, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pValue == null);

            if (pValue == null)
                return;

            // Each object is written only when it is non-null, so SerializePredicateValueObject
            // never receives null from this method.
            writer.WriteBool(pValue.QueryValue == null);
            if (pValue.QueryValue != null)
            {
                SerializePredicateValueObject(pValue.QueryValue, writer);
            }

            writer.WriteBool(pValue.SolvedValue == null);
            if (pValue.SolvedValue != null)
            {
                SerializePredicateValueObject(pValue.SolvedValue, writer);
            }
        }

        /// <summary>
        /// Reverses SerializePredicateValue. A null query value still yields a PredicateValue,
        /// constructed with null. SolvedValue is assigned only when its flag says a value follows.
        /// </summary>
        internal static PredicateValue DeserializePredicateValue(PlasticBinaryReader reader)
        {
            bool bIsResultNull = reader.ReadBoolean();

            if (bIsResultNull) return null;

            bool bIsQueryNull = reader.ReadBoolean();
            PredicateValue result;
            if (!bIsQueryNull)
            {
                result = new PredicateValue(DeserializePredicateValueObject(reader));
            }
            else
            {
                result = new PredicateValue(null);
            }

            bool bIsSolvedNull = reader.ReadBoolean();
            if (!bIsSolvedNull)
            {
                result.SolvedValue = DeserializePredicateValueObject(reader);
            }


            return result;
        }

        /// <summary>
        /// Writes a tag byte, then the payload, and accepts only string, int, long and DateTime.
        /// Any other runtime type throws. The int and long tests match the exact boxed type, so a
        /// boxed short or uint falls through to the exception. A DateTime is sent as its Ticks
        /// alone, so its Kind is not carried.
        /// </summary>
        internal static void SerializePredicateValueObject(object obj, PlasticBinaryWriter writer)
        {
            if (obj is string)
            {
                writer.WriteByte(IS_STRING);
                writer.WriteString((string)obj);
            }
            else if (obj is int)
            {
                writer.WriteByte(IS_INT);
                writer.WriteInt32((int)obj);
            }
            else if (obj is long)
            {
                writer.WriteByte(IS_LONG);
                writer.WriteInt64((long)obj);
            }
            else if (obj is DateTime)
            {
                writer.WriteByte(IS_DATE);
                writer.WriteInt64(((DateTime)obj).Ticks);
            }
            else
                throw new Exception(
                    string.Format("Could not serialize object of type {0}", obj.GetType().ToString()));
        }

        /// <summary>
        /// Returns a boxed value of the type the tag names, so a value written as IS_INT comes back
        /// as an int, not a long. A DateTime is rebuilt from ticks alone and therefore has
        /// DateTimeKind.Unspecified.
        /// </summary>
        internal static object DeserializePredicateValueObject(PlasticBinaryReader reader)
        {
            byte type = reader.ReadByte();

            if (type == IS_STRING)
            {
                return reader.ReadString();
            }
            else if (type == IS_LONG)
            {
                return reader.ReadInt64();
            }
            else if (type == IS_INT)
            {
                return reader.ReadInt32();
            }
            else if (type == IS_DATE)
            {
                return new DateTime(reader.ReadInt64());
            }

            return null;
        }

        /// <summary>
        /// Writes the object type byte first, then that type's payload. The reader chooses its
        /// decoder from that byte alone, so each branch must match the branch for the same type in
        /// DeserializeQueryResult. A type with no branch writes only the type byte. The version
        /// controls revision GUIDs and binary hashes from 4 up, the hash limits through
        /// GetHashInfoOptions, the review fields through GetReviewSerializationOptions, and UTC
        /// modified timestamps on change review comments from 1 up.
        /// </summary>
        public static void SerializeQueryResult(object result, PlasticBinaryWriter writer, EnumQueryObjectType type,
            byte version)
        {
            writer.WriteByte((byte)type);

            if (type == EnumQueryObjectType.Revision)
            {
                // Only a List<RevisionInfo> fits here, because the as cast yields null for any
                // other collection type, unlike the ConvertToArray branches below.
                RevisionInfoArray revInfos = new RevisionInfoArray(
                    result as List<RevisionInfo>,
                    version >= 4,
                    GetHashInfoOptions(version));

                revInfos.Serialize(writer);
            }
            else if (type == EnumQueryObjectType.Changeset)
            {
                ((ChangesetExtendedInfoArray)result).Serialize(writer);
            }
            else if (type == EnumQueryObjectType.Marker)
            {
                ((MarkerExtendedInfoArray)result).Serialize(writer);
            }
            else if (type == EnumQueryObjectType.Branch)
            {
                // From here on, the result may be an array, an ArrayList or a List of the element
                // type; ConvertToArray turns each shape into an array for the array encoder.
                ObjectSerialization.SerializeBranchInfoArray(
                    ConvertToArray<BranchInfo>(result), writer, true);
            }
            else if (type == EnumQueryObjectType.AttributeEntity)
            {
                SerializeAttributeInfoArray(
                   ConvertToArray<AttributeInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.Attribute)
            {
                ObjectSerialization.SerializeAttributeRealizationInfoArray(
                   ConvertToArray<AttributeRealizationInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.LinkEntity)
            {
                ObjectSerialization.SerializeLinkInfoArray(
                    ConvertToArray<LinkInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.Link)
            {
                SerializeLinkRealizationInfoArray(
                   ConvertToArray<LinkRealizationInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.Merge)
            {
                SerializeMergeLinkRealizationInfoArray(
                    ConvertToArray<MergeLinkRealizationInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.Shelve)
            {
                ObjectSerialization.SerializeChangesetInfoArray(
                    ConvertToArray<ChangesetInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.User)
            {
                SerializedSecurityObjectManager.SerializeSEIDArray(
                    ConvertToArray<SEID>(result), writer);
            }
            else if (type == EnumQueryObjectType.RemovedRealization)
            {
                SerializeRemovedRealizationInfoArray(
                    ConvertToArray<RemovedRealizationInfo>(result),
                    version >= 4,
                    GetHashInfoOptions(version),
                    writer);
            }
            else if (type == EnumQueryObjectType.MoveRealization)
            {
                SerializeMoveRealizationInfoArray(
                    ConvertToArray<MoveRealizationInfo>(result),
                    version >= 4,
                    GetHashInfoOptions(version),
                    writer);
            }
            else if (type == EnumQueryObjectType.ReplicationLog)
            {
                SerializeReplicationLogEntryInfoArray(
                    ConvertToArray<ReplicationLogEntryInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.ReplicationSource)
            {
                ObjectSerialization.SerializeReplicationSourceInfoArray(
                    ConvertToArray<ReplicationSourceInfo>(result), writer);
            }
            else if (type == EnumQueryObjectType.Review)
            {
                ReviewInfoListSerialization.Serialize(
                    ConvertToArray<ReviewInfo>(result),
                    writer,
                    GetReviewSerializationOptions(version));
            }

            // These last three tests are separate ifs rather than part of the else-if chain.
            // Because type equals a single enum value, at most one payload is still written.
            if (type == EnumQueryObjectType.ReviewComment)
            {
                SerializeReviewCommentInfoArray(
                   ConvertToArray<ReviewCommentInfo>(result), writer);
            }

            if (type == EnumQueryObjectType.ChangeReviewComment)
            {
                // Versions 1 and up carry each comment's UTC modified timestamp, and
                // DeserializeQueryResult applies the same test when reading.
                bool bSerializeUtcModifiedTimestamp = version >= 1;
                SerializeCodeReviewCommentInfoArray(
                   ConvertToArray<CodeReviewCommentInfo>(result), writer, bSerializeUtcModifiedTimestamp);
            }

            if (type == EnumQueryObjectType.SecuredPath)
            {
                SerializeExtendedSecuredPathInfoArray(
                    ConvertToArray<ExtendedSecuredPathInfo>(result), writer);
            }
        }

        /// <summary>
        /// Accepts three shapes. A T[] is returned as is. An ArrayList is copied with
        /// ToArray(typeof(T)), which throws InvalidCastException if an element is not a T. A
        /// List&lt;T&gt; is copied. Any other object, including null, gives null.
        /// </summary>
        static T[] ConvertToArray<T>(object list)
        {
            if (list is T[])
                return (T[])list;
            else if (list is ArrayList)
                return (T[])(list as ArrayList).ToArray(typeof(T));
            else if (list is List<T>)
                return (list as List<T>).ToArray();

            return null;
        }

        /// <summary>
        /// The shape returned depends on the type. Revisions come back as RevisionInfoArray.Data,
        /// changesets and markers as their array wrapper objects, and every other handled type as
        /// an ArrayList built from the decoded array. A type byte with no branch returns null after
        /// only that byte has been read, which matches the writer sending nothing more.
        /// </summary>
        public static object DeserializeQueryResult(PlasticBinaryReader reader, byte version)
        {
            EnumQueryObjectType type = (EnumQueryObjectType)reader.ReadByte();

            if (type == EnumQueryObjectType.Revision)
            {
                // No list is supplied. Deserialize fills the wrapper, and Data then holds what was
                // read.
                RevisionInfoArray revInfos = new RevisionInfoArray(
                    null,
                    version >= 4,
                    GetHashInfoOptions(version));

                revInfos.Deserialize(reader);
                return revInfos.Data;
            }
            else if (type == EnumQueryObjectType.Changeset)
            {
                // The wrapper object itself is returned, just as the writer calls Serialize on a
                // wrapper of the same type.
                ChangesetExtendedInfoArray infos = new ChangesetExtendedInfoArray(null);
                infos.Deserialize(reader);
                return infos;
            }
            else if (type == EnumQueryObjectType.Marker)
            {
                MarkerExtendedInfoArray infos = new MarkerExtendedInfoArray(null);
                infos.Deserialize(reader);
                return infos;
            }
            else if (type == EnumQueryObjectType.Branch)
            {
                return new ArrayList(ObjectSerialization.DeserializeBranchInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.AttributeEntity)
            {
                return new ArrayList(DeserializeAttributeInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.Attribute)
            {
                return new ArrayList(ObjectSerialization.DeserializeAttributeRealizationInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.LinkEntity)
            {
                return new ArrayList(ObjectSerialization.DeserializeLinkInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.Link)
            {
                return new ArrayList(DeserializeLinkRealizationInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.Merge)
            {
                return new ArrayList(DeserializeMergeLinkRealizationInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.Shelve)
            {
                return new ArrayList(ObjectSerialization.DeserializeChangesetInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.User)
            {
                return new ArrayList(SerializedSecurityObjectManager.DeserializeSEIDArray(reader));
            }
            else if (type == EnumQueryObjectType.RemovedRealization)
            {
                return new ArrayList(DeserializeRemovedRealizationInfoArray(
                    version >= 4,
                    GetHashInfoOptions(version),
                    reader));
            }
            else if (type == EnumQueryObjectType.MoveRealization)
            {
                return new ArrayList(DeserializeMoveRealizationInfoArray(
                    version >= 4,
                    GetHashInfoOptions(version),
                    reader));
            }
            else if (type == EnumQueryObjectType.ReplicationLog)
            {
                return new ArrayList(DeserializeReplicationLogEntryInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.ReplicationSource)
            {
                return new ArrayList(ObjectSerialization.DeserializeReplicationSourceInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.Review)
            {
                // The decoded list is turned into an array first, and the ArrayList copies its
                // items.
                return new ArrayList(ReviewInfoListSerialization.Deserialize(
                    reader,
                    GetReviewSerializationOptions(version)).ToArray());
            }
            else if (type == EnumQueryObjectType.ReviewComment)
            {
                return new ArrayList(DeserializeReviewCommentInfoArray(reader));
            }
            else if (type == EnumQueryObjectType.ChangeReviewComment)
            {
                // Same version test as the writer, so both sides agree on whether timestamps are
                // present.
                bool bDeserializeUtcModifiedTimestamp = version >= 1;
                return new ArrayList(DeserializeCodeReviewCommentInfoArray(reader, bDeserializeUtcModifiedTimestamp));
            }
            else if (type == EnumQueryObjectType.SecuredPath)
            {
                return new ArrayList(DeserializeExtendedSecuredPathInfoArray(reader));
            }

            return null;
        }

        /// <summary>
        /// Layout shared by every array encoder that builds a seidsIndxCache: an Int32 count, each
        /// entry through a manager constructed with that dictionary, then the dictionary via
        /// SerializeSeidIndexCache. The dictionary goes after all entries in the stream. It is
        /// created fresh for each call, so its indexes only mean something within this one array.
        /// attInfos must be non-null because its Length is read.
        /// </summary>
        public static void SerializeAttributeInfoArray(AttributeInfo[] attInfos, PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            writer.WriteInt32(attInfos.Length);

            for (int i = 0; i < attInfos.Length; i++)
            {
                manager.SerializeAttributeInfo(attInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Entries are decoded first, using a manager with no dictionary. The SEID table that
        /// follows them is read next, and each non-null entry's Owner is passed with that table to
        /// ResolveSeidField. The table comes after the entries in the stream, so owners cannot be
        /// resolved inside the first loop.
        /// </summary>
        public static AttributeInfo[] DeserializeAttributeInfoArray(PlasticBinaryReader reader)
        {
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            int size = ReadCount(reader);
            List<AttributeInfo> items = new List<AttributeInfo>();

            for (int i = 0; i < size; i++)
            {
                // The as cast turns an entry of another type into null, which keeps its slot and
                // is skipped when owners are resolved.
                items.Add(manager.DeserializeAttributeInfo(reader) as AttributeInfo);
            }

            AttributeInfo[] result = items.ToArray();

            // Read only after all size entries, in the same order as the writer.
            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// Same layout of count, entries and SEID table as SerializeAttributeInfoArray. Each entry
        /// goes through SerializeLinkRealizationInfo with the shared manager.
        /// </summary>
        public static void SerializeLinkRealizationInfoArray(LinkRealizationInfo[] lnkInfos,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            writer.WriteInt32(lnkInfos.Length);

            for (int i = 0; i < lnkInfos.Length; i++)
            {
                SerializeLinkRealizationInfo(manager, lnkInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Besides each link's own Owner, the owners of SourceObject and DestinationObject are
        /// resolved too, because DeserializeLinkRealizationInfo reads all three headers through the
        /// same manager.
        /// </summary>
        public static LinkRealizationInfo[] DeserializeLinkRealizationInfoArray(PlasticBinaryReader reader)
        {
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            int size = ReadCount(reader);
            List<LinkRealizationInfo> items = new List<LinkRealizationInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(DeserializeLinkRealizationInfo(manager, reader));
            }

            LinkRealizationInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
                result[i].SourceObject.Owner = SerializeSeids.ResolveSeidField(
                    result[i].SourceObject.Owner, seidsIndxCache);
                result[i].DestinationObject.Owner = SerializeSeids.ResolveSeidField(
                    result[i].DestinationObject.Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// Same layout of count, entries and SEID table. Each merge link's own header goes through
        /// the manager, while its source, destination and base objects are written by
        /// SecurityHandlerMessagesSerialization.
        /// </summary>
        public static void SerializeMergeLinkRealizationInfoArray(MergeLinkRealizationInfo[] mergeLinks,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            writer.WriteInt32(mergeLinks.Length);

            for (int i = 0; i < mergeLinks.Length; i++)
            {
                SerializeMergeLinkRealizationInfo(manager, mergeLinks[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Only each merge link's own Owner is resolved against the table. Its source, destination
        /// and base objects were read by SecurityHandlerMessagesSerialization rather than by this
        /// manager.
        /// </summary>
        public static MergeLinkRealizationInfo[] DeserializeMergeLinkRealizationInfoArray(PlasticBinaryReader reader)
        {
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            int size = ReadCount(reader);
            List<MergeLinkRealizationInfo> items = new List<MergeLinkRealizationInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(DeserializeMergeLinkRealizationInfo(manager, reader));
            }

            MergeLinkRealizationInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// The count is written before the manager is created, but the dictionary still goes last.
        /// includeRevGuids and the hash options shape each entry's directory revision and must
        /// equal the values the reader passes.
        /// </summary>
        public static void SerializeRemovedRealizationInfoArray(
            RemovedRealizationInfo[] remInfos,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(remInfos.Length);

            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            for (int i = 0; i < remInfos.Length; i++)
            {
                SerializeRemovedRealizationInfo(manager, remInfos[i], includeRevGuids, hashInfoSerializationOptions, writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// includeRevGuids and the hash options must match the writer's, because they decide the
        /// layout of each entry's DirRev. Both the entry's Owner and its DirRev's Owner are
        /// resolved against the trailing SEID table.
        /// </summary>
        public static RemovedRealizationInfo[] DeserializeRemovedRealizationInfoArray(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            int size = ReadCount(reader);

            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            List<RemovedRealizationInfo> items = new List<RemovedRealizationInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(DeserializeRemovedRealizationInfo(
                    manager,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader));
            }

            RemovedRealizationInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
                result[i].DirRev.Owner = SerializeSeids.ResolveSeidField(result[i].DirRev.Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// Same layout as the removed-realization array, except that each entry carries both a
        /// source and a destination directory revision.
        /// </summary>
        public static void SerializeMoveRealizationInfoArray(
            MoveRealizationInfo[] mvInfos,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(mvInfos.Length);

            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            for (int i = 0; i < mvInfos.Length; i++)
            {
                SerializeMoveRealizationInfo(manager, mvInfos[i], includeRevGuids, hashInfoSerializationOptions, writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Resolves three owners per non-null entry: the move's own, SrcDirRev's and DstDirRev's.
        /// </summary>
        public static MoveRealizationInfo[] DeserializeMoveRealizationInfoArray(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            int size = ReadCount(reader);

            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            List<MoveRealizationInfo> items = new List<MoveRealizationInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(DeserializeMoveRealizationInfo(
                    manager,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader));
            }

            MoveRealizationInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
                result[i].SrcDirRev.Owner = SerializeSeids.ResolveSeidField(
                    result[i].SrcDirRev.Owner, seidsIndxCache);

                result[i].DstDirRev.Owner = SerializeSeids.ResolveSeidField(
                    result[i].DstDirRev.Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// Same layout of count, entries and SEID table. Each entry's owner is written as a short
        /// index taken from manager.GetSeidIndex.
        /// </summary>
        public static void SerializeReplicationLogEntryInfoArray(
            ReplicationLogEntryInfo[] logInfos, PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            writer.WriteInt32(logInfos.Length);

            for (int i = 0; i < logInfos.Length; i++)
            {
                SerializeReplicationLogEntryInfo(manager, logInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Unlike the other readers, this one also skips entries whose Owner is null.
        /// DeserializeReplicationLogEntryInfo leaves Owner null when the stored index is -1 or when
        /// the manager reports that no index is to be read.
        /// </summary>
        public static ReplicationLogEntryInfo[] DeserializeReplicationLogEntryInfoArray(PlasticBinaryReader reader)
        {
            int size = ReadCount(reader);

            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            List<ReplicationLogEntryInfo> items = new List<ReplicationLogEntryInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(DeserializeReplicationLogEntryInfo(manager, reader));
            }

            ReplicationLogEntryInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null || result[i].Owner == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// Same layout of count, entries and SEID table, with entries written by the manager's
        /// SerializeReviewCommentInfo.
        /// </summary>
        public static void SerializeReviewCommentInfoArray(
            ReviewCommentInfo[] commentsInfo, PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            writer.WriteInt32(commentsInfo.Length);

            for (int i = 0; i < commentsInfo.Length; i++)
            {
                manager.SerializeReviewCommentInfo(commentsInfo[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Mirrors SerializeReviewCommentInfoArray: it decodes entries, then resolves each non-null
        /// entry's Owner from the table that follows them.
        /// </summary>
        public static ReviewCommentInfo[] DeserializeReviewCommentInfoArray(PlasticBinaryReader reader)
        {
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            int size = ReadCount(reader);
            List<ReviewCommentInfo> items = new List<ReviewCommentInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(manager.DeserializeReviewCommentInfo(reader) as ReviewCommentInfo);
            }

            ReviewCommentInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// serializeUtcModifiedTimestamp is passed to every entry, and the reader must use the same
        /// flag. SerializeQueryResult sets it for version 1 and up.
        /// </summary>
        public static void SerializeCodeReviewCommentInfoArray(
            CodeReviewCommentInfo[] commentsInfo, PlasticBinaryWriter writer, bool serializeUtcModifiedTimestamp)
        {
            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            writer.WriteInt32(commentsInfo.Length);

            for (int i = 0; i < commentsInfo.Length; i++)
            {
                manager.SerializeCodeReviewCommentInfo(commentsInfo[i], writer, serializeUtcModifiedTimestamp);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Entries are read with the same timestamp flag the writer used, then owners are resolved
        /// from the trailing table.
        /// </summary>
        public static CodeReviewCommentInfo[] DeserializeCodeReviewCommentInfoArray(
            PlasticBinaryReader reader, bool deserializeUtcModifiedTimestamp)
        {
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            int size = ReadCount(reader);
            List<CodeReviewCommentInfo> items = new List<CodeReviewCommentInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(manager.DeserializeCodeReviewCommentInfo(
                    reader, deserializeUtcModifiedTimestamp) as CodeReviewCommentInfo);
            }

            CodeReviewCommentInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// Each entry is the secured-path fields, written with the shared manager, followed by its
        /// branch names.
        /// </summary>
        public static void SerializeExtendedSecuredPathInfoArray(
            ExtendedSecuredPathInfo[] pathInfos, PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidsIndxCache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidsIndxCache, true, true);

            writer.WriteInt32(pathInfos.Length);

            for (int i = 0; i < pathInfos.Length; i++)
            {
                SerializeExtendedSecuredPathInfo(manager, pathInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsIndxCache, writer);
        }

        /// <summary>
        /// Entries are rebuilt by DeserializeExtendedSecuredPathInfo, then each non-null entry's
        /// Owner is resolved from the table.
        /// </summary>
        public static ExtendedSecuredPathInfo[] DeserializeExtendedSecuredPathInfoArray(PlasticBinaryReader reader)
        {
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            int size = ReadCount(reader);
            List<ExtendedSecuredPathInfo> items = new List<ExtendedSecuredPathInfo>();

            for (int i = 0; i < size; i++)
            {
                items.Add(DeserializeExtendedSecuredPathInfo(manager, reader));
            }

            ExtendedSecuredPathInfo[] result = items.ToArray();

            SEID[] seidsIndxCache = SerializeSeids.DeserializeSeidArray(reader);
            for (int i = 0; i < size; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(result[i].Owner, seidsIndxCache);
            }

            return result;
        }

        /// <summary>
        /// Writes the entry's RepObjectInfo header through the manager even when lnkInfo is null,
        /// then stops. DeserializeLinkRealizationInfo recognises that case by ID_FOR_NULL_OBJECT. A
        /// non-null entry continues with IdLink, LinkName, and the source and destination headers.
        /// </summary>
        static void SerializeLinkRealizationInfo(SerializedObjectManager manager,
            LinkRealizationInfo lnkInfo, PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteInt64(lnkInfo.IdLink);

            // Null and empty names both go out as an empty string, so a null name reads back as
            // "".
            if (string.IsNullOrEmpty(lnkInfo.LinkName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(lnkInfo.LinkName);

            manager.SerializeRepObjectInfo(lnkInfo.SourceObject, writer);
            manager.SerializeRepObjectInfo(lnkInfo.DestinationObject, writer);
        }

        /// <summary>
        /// Reads the header into a new instance first. If its Id equals ID_FOR_NULL_OBJECT, the
        /// slot was null on the writer's side and nothing more is read for it.
        /// </summary>
        static LinkRealizationInfo DeserializeLinkRealizationInfo(
            SerializedObjectManager manager, PlasticBinaryReader reader)
        {
            LinkRealizationInfo result = new LinkRealizationInfo();
            manager.DeserializeRepObjectInfo(result, reader);

            if (result.Id == SerializedObjectManager.ID_FOR_NULL_OBJECT)
                return null;

            result.IdLink = reader.ReadInt64();
            result.LinkName = reader.ReadString();

            result.SourceObject = new RepObjectInfo();
            result.DestinationObject = new RepObjectInfo();

            result.SourceObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(result.SourceObject, reader);

            result.DestinationObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(result.DestinationObject, reader);

            return result;
        }

        /// <summary>
        /// The header goes through the manager. Source and destination are written by
        /// SecurityHandlerMessagesSerialization without the manager, and a null flag then comes
        /// before the optional base object.
        /// </summary>
        static void SerializeMergeLinkRealizationInfo(SerializedObjectManager manager,
            MergeLinkRealizationInfo mergeLink, PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(mergeLink, writer);

            if (mergeLink == null)
                return;

            writer.WriteInt64(mergeLink.IdLink);
            writer.WriteString(mergeLink.LinkName);

            SecurityHandlerMessagesSerialization.SerializeRepObjectInfo(mergeLink.SourceObject, writer);
            SecurityHandlerMessagesSerialization.SerializeRepObjectInfo(mergeLink.DestinationObject, writer);

            // True means no base object follows, and the reader stops after this flag, leaving
            // BaseObject unset.
            writer.WriteBool(mergeLink.BaseObject == null);
            if (mergeLink.BaseObject == null)
                return;

            SecurityHandlerMessagesSerialization.SerializeRepObjectInfo(mergeLink.BaseObject, writer);
        }

        /// <summary>
        /// Reads the same sequence as SerializeMergeLinkRealizationInfo and returns null when the
        /// header's Id is ID_FOR_NULL_OBJECT.
        /// </summary>
        static MergeLinkRealizationInfo DeserializeMergeLinkRealizationInfo(
            SerializedObjectManager manager, PlasticBinaryReader reader)
        {
            MergeLinkRealizationInfo result = new MergeLinkRealizationInfo();

            manager.DeserializeRepObjectInfo(result, reader);

            if (result.Id == SerializedObjectManager.ID_FOR_NULL_OBJECT)
                return null;

            result.IdLink = reader.ReadInt64();
            result.LinkName = reader.ReadString();

            result.SourceObject = SecurityHandlerMessagesSerialization.
                DeserializeRepObjectInfo(reader);

            result.DestinationObject = SecurityHandlerMessagesSerialization.
                DeserializeRepObjectInfo(reader);

            bool bIsNull = reader.ReadBoolean();

            if (bIsNull)
                return result;

            result.BaseObject = SecurityHandlerMessagesSerialization.
                DeserializeRepObjectInfo(reader);

            return result;
        }

        /// <summary>
        /// Writes the header through the manager and stops there for a null entry. A non-null entry
        /// continues with ItemId, the directory revision (with the given GUID and hash options) and
        /// CmPath.
        /// </summary>
        static void SerializeRemovedRealizationInfo(
            SerializedObjectManager manager,
            RemovedRealizationInfo remInfo,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(remInfo, writer);

            if (remInfo == null)
                return;

            writer.WriteInt64(remInfo.ItemId);
            manager.SerializeRevisionInfo(remInfo.DirRev, includeRevGuids, hashInfoSerializationOptions, writer);
            writer.WriteString(remInfo.CmPath);
        }

        /// <summary>
        /// Reads the same sequence with the same GUID and hash options, returning null when the
        /// header's Id is ID_FOR_NULL_OBJECT.
        /// </summary>
        static RemovedRealizationInfo DeserializeRemovedRealizationInfo(
            SerializedObjectManager manager,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            RemovedRealizationInfo result = new RemovedRealizationInfo();

            manager.DeserializeRepObjectInfo(result, reader);

            if (result.Id == SerializedObjectManager.ID_FOR_NULL_OBJECT)
                return null;

            result.ItemId = reader.ReadInt64();
            result.DirRev = manager.DeserializeRevisionInfo(includeRevGuids, hashInfoSerializationOptions, reader);
            result.CmPath = reader.ReadString();

            return result;
        }

        /// <summary>
        /// Writes the header, ItemId, the source revision and path, then the destination revision
        /// and path, in that order. DeserializeMoveRealizationInfo reads the same sequence.
        /// </summary>
        static void SerializeMoveRealizationInfo(
            SerializedObjectManager manager,
            MoveRealizationInfo mvInfo,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(mvInfo, writer);

            if (mvInfo == null)
                return;

            writer.WriteInt64(mvInfo.ItemId);

            manager.SerializeRevisionInfo(mvInfo.SrcDirRev, includeRevGuids, hashInfoSerializationOptions, writer);
            writer.WriteString(mvInfo.SrcCmPath);

            manager.SerializeRevisionInfo(mvInfo.DstDirRev, includeRevGuids, hashInfoSerializationOptions, writer);
            writer.WriteString(mvInfo.DstCmPath);
        }

        static MoveRealizationInfo DeserializeMoveRealizationInfo(
            SerializedObjectManager manager,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            MoveRealizationInfo result = new MoveRealizationInfo();

            manager.DeserializeRepObjectInfo(result, reader);

            if (result.Id == SerializedObjectManager.ID_FOR_NULL_OBJECT)
                return null;

            result.ItemId = reader.ReadInt64();

            result.SrcDirRev = manager.DeserializeRevisionInfo(includeRevGuids, hashInfoSerializationOptions, reader);
            result.SrcCmPath = reader.ReadString();

            result.DstDirRev = manager.DeserializeRevisionInfo(includeRevGuids, hashInfoSerializationOptions, reader);
            result.DstCmPath = reader.ReadString();

            return result;
        }

        /// <summary>
        /// Does not use the RepObjectInfo header. A null entry is a lone Int64 of -5 in the Id
        /// slot, and the reader returns null on that value. A non-null entry writes Id, source,
        /// package flag, owner index and UTC timestamp ticks.
        /// </summary>
        static void SerializeReplicationLogEntryInfo(
            SerializedObjectManager manager, ReplicationLogEntryInfo logInfo, PlasticBinaryWriter writer)
        {
            if (logInfo == null)
            {
                writer.WriteInt64(-5);
                return;
            }

            writer.WriteInt64(logInfo.Id);

            ObjectSerialization.SerializeReplicationSourceInfo(logInfo.Source, writer);

            writer.WriteBool(logInfo.bPackage);

            // Only a short index is sent here. The array writer sends the manager's dictionary
            // after all entries.
            short ownerIndx = manager.GetSeidIndex(logInfo.Owner);
            writer.WriteInt16(ownerIndx);

            // Only Ticks are sent, and the reader rebuilds the value with new DateTime(ticks),
            // whose Kind is Unspecified.
            writer.WriteInt64(logInfo.UtcTimeStamp.Ticks);
        }

        static ReplicationLogEntryInfo DeserializeReplicationLogEntryInfo(
            SerializedObjectManager manager, PlasticBinaryReader reader)
        {
            long id = reader.ReadInt64();

            if (id == -5)
                return null;

            ReplicationLogEntryInfo result = new ReplicationLogEntryInfo();
            result.Id = id;

            result.Source = ObjectSerialization.DeserializeReplicationSourceInfo(reader);

            result.bPackage = reader.ReadBoolean();

            // The index is read only when the manager says SEIDs are serialized, and -1 leaves
            // Owner null. Otherwise Owner is an SEID made from the index text, which
            // DeserializeReplicationLogEntryInfoArray later passes to ResolveSeidField together
            // with the table.
            if (manager.HasToSerializeSeid())
            {
                short ownerIndx = reader.ReadInt16();

                if (ownerIndx != -1)
                    result.Owner = new SEID(ownerIndx.ToString(), false);
            }

            result.UtcTimeStamp = new DateTime(reader.ReadInt64());

            return result;
        }

        /// <summary>
        /// Writes the base secured-path fields through SecurityHandlerMessagesSerialization with
        /// the shared manager. For a non-null entry it then writes the branch-name count and the
        /// names, so BrNames must be non-null in that case.
        /// </summary>
        static void SerializeExtendedSecuredPathInfo(
            SerializedObjectManager manager, ExtendedSecuredPathInfo pathInfo, PlasticBinaryWriter writer)
        {
            SecurityHandlerMessagesSerialization.SerializeSecuredPathInfo(manager, pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteInt32(pathInfo.BrNames.Length);

            for (int i = 0; i < pathInfo.BrNames.Length; i++)
            {
                writer.WriteString(pathInfo.BrNames[i]);
            }
        }

        /// <summary>
        /// Reads the base SecuredPathInfo and returns null if it is null. Otherwise it copies the
        /// RepObject fields with CopyRepObject, plus Path, Tag and BrIds, into a new
        /// ExtendedSecuredPathInfo, then reads the branch names as a count and strings.
        /// </summary>
        static ExtendedSecuredPathInfo DeserializeExtendedSecuredPathInfo(
            SerializedObjectManager manager, PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo = SecurityHandlerMessagesSerialization.DeserializeSecuredPathInfo(
                manager, reader);

            if (pathInfo == null)
                return null;

            ExtendedSecuredPathInfo result = new ExtendedSecuredPathInfo();

            SerializedObjectManager.CopyRepObject(pathInfo, result);

            result.Path = pathInfo.Path;
            result.Tag = pathInfo.Tag;
            result.BrIds = pathInfo.BrIds;

            int brNameCount = ReadCount(reader);
            List<string> brNames = new List<string>();

            for (int i = 0; i < brNameCount; i++)
            {
                brNames.Add(reader.ReadString());
            }

            result.BrNames = brNames.ToArray();

            return result;
        }

        /// <summary>
        /// Maps the protocol version to review fields. Version 0 or 1 gives legacy RepObject
        /// fields, the assignee and the SEID cache. Version 2 drops those first two flags and sends
        /// reviewers and stats. Version 3 and up also send merge request fields. Both the result
        /// writer and the result reader call this, so they derive the same layout from the same
        /// version.
        /// </summary>
        static ReviewInfoSerialization.Options GetReviewSerializationOptions(byte version)
        {
            if (version >= 3)
            {
                return ReviewInfoSerialization.Options.SerializeReviewers |
                    ReviewInfoSerialization.Options.SerializeStats |
                    ReviewInfoSerialization.Options.UseSeidsCache |
                    ReviewInfoSerialization.Options.SerializeMergeRequestFields;
            }
            else if (version >= 2)
            {
                return ReviewInfoSerialization.Options.SerializeReviewers |
                    ReviewInfoSerialization.Options.SerializeStats |
                    ReviewInfoSerialization.Options.UseSeidsCache;
            }

            return ReviewInfoSerialization.Options.UseLegacyRepObjectFieldsSerialization |
                ReviewInfoSerialization.Options.SerializeAssignee |
                ReviewInfoSerialization.Options.UseSeidsCache;
        }

        /// <summary>
        /// Adds flags at each version threshold. Version 3 gives FailIfXxHash128OrNewer and
        /// FailIfSha256OrNewer without UseBinary. Version 5 gives UseBinary and
        /// FailIfSha256OrNewer. Version 6 and up gives UseBinary alone.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options hashInfoSerializationOptions = SerializeHashInfo.Options.None;

            if (version >= 4)
                hashInfoSerializationOptions |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                hashInfoSerializationOptions |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                hashInfoSerializationOptions |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return hashInfoSerializationOptions;
        }

        /// <summary>
        /// Versions below these thresholds get the matching Fail flag in GetHashInfoOptions. For
        /// example, version 5 gets FailIfSha256OrNewer but not FailIfXxHash128OrNewer.
        /// </summary>
        internal const byte XXHASH128_SUPPORT_VERSION = 5;
        internal const byte SHA256_SUPPORT_VERSION = 6;

        /// <summary>
        /// Tags for condition-tree nodes, written after each node's null flag. They reuse numbers
        /// from the value tags below, but the two kinds of tag are read at different points in the
        /// stream.
        /// </summary>
        static readonly byte IS_CONDITION = 1;
        static readonly byte IS_PREDICATE = 2;

        /// <summary>
        /// Tags for predicate operand values. Changing a number here means values written with the
        /// old number decode differently.
        /// </summary>
        static readonly byte IS_INT = 0;
        static readonly byte IS_LONG = 1;
        static readonly byte IS_STRING = 2;
        static readonly byte IS_DATE = 3;
    }
}
