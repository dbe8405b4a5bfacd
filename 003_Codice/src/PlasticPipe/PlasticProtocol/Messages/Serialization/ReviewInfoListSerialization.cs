/*
 * Writes and reads a list of reviews as a count, one entry per review through
 * ReviewInfoSerialization, and a SEID table whose place depends on the options. With
 * SerializeReviewers the table is built from every reviewer and owner and written before the
 * entries, so each entry can be read with it. With only UseSeidsCache it is written after the
 * entries from the cache passed to them, and the reader resolves Owner and Assignee in a second
 * pass.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ReviewInfoListSerialization
    {
        public static void Serialize(
            IList<ReviewInfo> reviewInfos,
            PlasticBinaryWriter writer,
            ReviewInfoSerialization.Options options)
        {
            // A null list writes count 0, so it reads back as an empty list.
            if (reviewInfos == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(reviewInfos.Count);

            Dictionary<SEID, short> seidIndexCache =
                new Dictionary<SEID, short>();

            bool serializeReviewers = HasFlag(
                options, ReviewInfoSerialization.Options.SerializeReviewers);

            if (serializeReviewers
                ){
                // With SerializeReviewers an empty list ends after the count, with no table;
                // Deserialize returns at the same point.
                if (reviewInfos.Count == 0)
                {
                    return;
                }

                SerializeSeidIndexCache(reviewInfos, writer, seidIndexCache);
            }

            for (int i = 0; i < reviewInfos.Count; i++)
            {
                ReviewInfoSerialization.Serialize(
                    reviewInfos[i], writer, options, seidIndexCache);
            }

            // The after-entries table is written only without SerializeReviewers, so the table is
            // never written twice.
            if (!serializeReviewers &&
                HasFlag(options, ReviewInfoSerialization.Options.UseSeidsCache))
            {
                SerializeSeids.SerializeSeidIndexCache(seidIndexCache, writer);
            }
        }

        public static List<ReviewInfo> Deserialize(
            PlasticBinaryReader reader,
            ReviewInfoSerialization.Options options)
        {
            int count = reader.ReadInt32();

            List<ReviewInfo> reviewInfos = new List<ReviewInfo>();

            SEID[] SEIDs = null;

            // Reading the table before the entries mirrors the writer, which puts it first when
            // SerializeReviewers is set.
            if (HasFlag(options, ReviewInfoSerialization.Options.SerializeReviewers))
            {
                if (count == 0)
                    return reviewInfos;

                SEIDs = SerializeSeids.DeserializeSeidArray(reader);
            }

            for (int i = 0; i < count; i++)
            {
                reviewInfos.Add(ReviewInfoSerialization.Deserialize(reader, options, SEIDs));
            }

            if (!HasFlag(options, ReviewInfoSerialization.Options.SerializeReviewers) &&
                HasFlag(options, ReviewInfoSerialization.Options.UseSeidsCache))
            {
                ResolveSEIDFields(reader, reviewInfos);
            }

            return reviewInfos;
        }

        static void SerializeSeidIndexCache(
            IList<ReviewInfo> reviewInfos,
            PlasticBinaryWriter writer,
            Dictionary<SEID, short> seidIndexCache)
        {
            // Null reviews are skipped; the reviewers and the owner of each review are indexed
            // into the shared cache before the table is written.
            foreach (ReviewInfo reviewInfo in reviewInfos)
            {
                if (reviewInfo == null)
                    continue;

                if (reviewInfo.Reviewers != null)
                foreach (CodeReviewerInfo reviewerInfo in reviewInfo.Reviewers)
                {
                    SerializeSeids.IndexSeid(
                        reviewerInfo.Reviewer, seidIndexCache);
                }

                SerializeSeids.IndexSeid(
                    reviewInfo.Owner, seidIndexCache);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndexCache, writer);
        }

        static void ResolveSEIDFields(
            PlasticBinaryReader reader,
            IList<ReviewInfo> reviewInfos)
        {
            SEID[] SEIDs = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < reviewInfos.Count; i++)
            {
                if (reviewInfos[i] == null)
                    continue;

                reviewInfos[i].Owner = SerializeSeids.ResolveSeidField(
                    reviewInfos[i].Owner, SEIDs);

                // The resolved Assignee is stored through SetLegacyAssignee rather than assigned
                // directly.
                reviewInfos[i].SetLegacyAssignee(SerializeSeids.ResolveSeidField(
                    reviewInfos[i].Assignee, SEIDs));
            }
        }

        static bool HasFlag(
            ReviewInfoSerialization.Options options,
            ReviewInfoSerialization.Options flag)
        {
            // True only when every bit of flag is set in options; for example options holding both
            // SerializeReviewers and UseSeidsCache passes for either flag alone.
            return (options & flag) == flag;
        }
    }
}
