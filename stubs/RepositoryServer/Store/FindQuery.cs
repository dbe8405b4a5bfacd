// STAND-IN: find queries of the stand-in repository server (stubs/RepositoryServer). The client
// sends a parsed Query whose predicates carry their field type and resolved value; this evaluates
// its conditions over the repository's objects of the queried kind (and/or with SQL precedence,
// not, like, between, order by, offset, limit) and answers with the collection type that kind
// is read back as. Kinds and fields no job queries are refused with NotSupportedException.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Stubs.RepositoryServer
{
    static partial class FindQuery
    {
        internal static object Execute(RepositoryData rep, Query query)
        {
            switch (query.ObjectType)
            {
                case EnumQueryObjectType.Branch:
                    return Select(rep, query, rep.Branches);
                case EnumQueryObjectType.Changeset:
                    return new ChangesetExtendedInfoArray(Select(rep, query, rep.Changesets)
                        .ConvertAll(c => (object)ToExtended(rep, c)));
                case EnumQueryObjectType.Marker:
                    return new MarkerExtendedInfoArray(Select(rep, query, rep.Labels)
                        .ConvertAll(l => (object)ToExtended(rep, l)));
                case EnumQueryObjectType.Revision:
                    return Select(rep, query, new List<RevisionInfo>(rep.Revisions.Values));
                case EnumQueryObjectType.AttributeEntity:
                    return Select(rep, query, rep.Attributes);
                case EnumQueryObjectType.Attribute:
                    return Select(rep, query, rep.AttributeValues);
                case EnumQueryObjectType.Merge:
                    return Select(rep, query, MergeRealizations(rep));
                case EnumQueryObjectType.Review:
                    return Select(rep, query, rep.Reviews);
                case EnumQueryObjectType.ChangeReviewComment:
                    return Select(rep, query, rep.ReviewComments);
                case EnumQueryObjectType.ReviewComment:
                    return Select(rep, query, rep.ReviewComments).ConvertAll(c => ToReviewComment(rep, c));
                case EnumQueryObjectType.Shelve:
                    return Select(rep, query, rep.Shelves);
            }
            throw new NotSupportedException("ExecuteSimpleQuery: find " + query.ObjectName);
        }

        static List<T> Select<T>(RepositoryData rep, Query query, List<T> objects)
            where T : RepObjectInfo
        {
            List<T> result = objects.FindAll(o => query.Conditions == null
                || Matches(rep, o, query.Conditions));

            EnumQueryAttributeType order = query.OrderByFieldType;
            result.Sort((a, b) => Compare(Field(rep, a, order), Field(rep, b, order)));
            if (query.OrderByType == OrderType.Desc)
                result.Reverse();

            int offset = (int)Math.Min(query.Offset, (uint)result.Count);
            int count = query.Limit == 0 ? result.Count - offset
                : (int)Math.Min(query.Limit, (uint)(result.Count - offset));
            return result.GetRange(offset, count);
        }

        // A condition's parts joined by its operators, "and" binding tighter than "or".
        static bool Matches(RepositoryData rep, RepObjectInfo obj, GenericCondition cond)
        {
            bool result;
            Predicate pred = cond as Predicate;
            if (pred != null && pred.FieldType == EnumQueryAttributeType.BranchChangesets)
            {
                // A branch whose changesets' dates meet the condition.
                result = rep.Changesets.Exists(c => c.BranchId == obj.Id && Matches(c.UtcTimeStamp, pred));
            }
            else if (pred != null)
            {
                result = Matches(Field(rep, obj, pred.FieldType, pred.Object1.SolvedValue), pred);
            }
            else
            {
                Condition condition = (Condition)cond;
                result = false;
                bool group = true;
                for (int i = 0; i < condition.Conditions.Count; i++)
                {
                    group = group && Matches(rep, obj, condition.Conditions[i]);
                    if (i < condition.Operators.Count
                        && !condition.Operators[i].Equals("OR", StringComparison.OrdinalIgnoreCase))
                        continue;
                    result = result || group;
                    group = true;
                }
            }
            return result != cond.IsNegated;
        }

        static bool Matches(object field, Predicate pred)
        {
            object value = pred.Object1.SolvedValue;
            if (pred.isBetween())
                return Compare(field, value) >= 0 && Compare(field, pred.Object2.SolvedValue) <= 0;

            switch (pred.Operator)
            {
                case "like":
                    return field != null && Regex.IsMatch(field.ToString(),
                        "^" + Regex.Escape(value.ToString()).Replace("%", ".*").Replace("_", ".") + "$",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                case "=": return Compare(field, value) == 0;
                case "!=":
                case "<>": return Compare(field, value) != 0;
                case "<": return Compare(field, value) < 0;
                case "<=": return Compare(field, value) <= 0;
                case ">": return Compare(field, value) > 0;
                case ">=": return Compare(field, value) >= 0;
            }
            throw new NotSupportedException("ExecuteSimpleQuery: operator " + pred.Operator);
        }

        static int Compare(object a, object b)
        {
            if (a is DateTime || b is DateTime)
                return ((DateTime)a).Ticks.CompareTo(((DateTime)b).Ticks);
            if ((a is long || a is int) && (b is long || b is int))
                return Convert.ToInt64(a).CompareTo(Convert.ToInt64(b));
            return string.Compare(
                a == null ? null : a.ToString(), b == null ? null : b.ToString(),
                StringComparison.OrdinalIgnoreCase);
        }

        // The value of a field of an object, as the client sends the resolved value to compare:
        // object ids, changeset numbers, owner SEID data, "T"/"F" flags. For the attributes set on
        // an object, the attribute (or value) asked for if the object has it, else another one.
        static object Field(
            RepositoryData rep, RepObjectInfo obj, EnumQueryAttributeType type, object asked = null)
        {
            BranchInfo branch = obj as BranchInfo;
            ChangesetInfo cset = obj as ChangesetInfo;
            MarkerInfo label = obj as MarkerInfo;
            RevisionInfo rev = obj as RevisionInfo;
            AttributeRealizationInfo attValue = obj as AttributeRealizationInfo;
            MergeLinkRealizationInfo merge = obj as MergeLinkRealizationInfo;
            switch (type)
            {
                case EnumQueryAttributeType.Id: return obj.Id;
                case EnumQueryAttributeType.Guid: return obj.GUID;
                case EnumQueryAttributeType.Comment: return obj.Comment;
                case EnumQueryAttributeType.Date: return obj.UtcTimeStamp;
                case EnumQueryAttributeType.Owner: return obj.Owner.Data;
                case EnumQueryAttributeType.BranchName: return branch.Name;
                case EnumQueryAttributeType.BranchParent: return branch.ParentBranch;
                case EnumQueryAttributeType.BranchHidden:
                    return rep.HiddenBranches.Contains(branch.Id) ? "T" : "F";
                case EnumQueryAttributeType.ChangesetId: return cset.ChangesetId;
                case EnumQueryAttributeType.ChangesetBranch: return cset.BranchId;
                case EnumQueryAttributeType.ChangesetParent: return cset.ParentId;
                case EnumQueryAttributeType.ShelveId: return cset.ChangesetId;
                case EnumQueryAttributeType.MarkerName: return label.Name;
                case EnumQueryAttributeType.MarkerChangeset: return label.Changeset;
                case EnumQueryAttributeType.MarkerBranch: return rep.FindChangeset(label.Changeset).BranchId;
                case EnumQueryAttributeType.RevisionType: return (int)rev.Type;
                case EnumQueryAttributeType.RevisionSize: return rev.Size;
                case EnumQueryAttributeType.RevisionChangeset: return rev.Changeset;
                case EnumQueryAttributeType.RevisionBranch: return rev.BranchId;
                case EnumQueryAttributeType.RevisionItem:
                case EnumQueryAttributeType.RevisionItemId: return rev.ItemId;
                case EnumQueryAttributeType.RevisionParent: return rev.ParentId;
                case EnumQueryAttributeType.MergeSrcBranch: return ((ChangesetInfo)merge.SourceObject).BranchId;
                case EnumQueryAttributeType.MergeDstBranch: return ((ChangesetInfo)merge.DestinationObject).BranchId;
                case EnumQueryAttributeType.MergeSrcChangeset: return ((ChangesetInfo)merge.SourceObject).ChangesetId;
                case EnumQueryAttributeType.MergeDstChangeset: return ((ChangesetInfo)merge.DestinationObject).ChangesetId;
                case EnumQueryAttributeType.LinkType: return merge.IdLink;
                case EnumQueryAttributeType.AttributeEntityName: return ((AttributeInfo)obj).Name;
                case EnumQueryAttributeType.AttributeType: return attValue.IdAttribute;
                case EnumQueryAttributeType.AttributeSrcObj: return attValue.SourceObject.Id;
                case EnumQueryAttributeType.AttributeValue: return attValue.Value;
                case EnumQueryAttributeType.AttributeTypeCommon:
                case EnumQueryAttributeType.AttributeValueCommon:
                    List<AttributeRealizationInfo> set = rep.AttributeValues.FindAll(
                        v => v.SourceObject.Id == obj.Id);
                    AttributeRealizationInfo found = set.Find(v => Compare(
                        type == EnumQueryAttributeType.AttributeTypeCommon ? v.IdAttribute : v.Value,
                        asked) == 0) ?? (set.Count > 0 ? set[0] : null);
                    if (found == null)
                        return null;
                    return type == EnumQueryAttributeType.AttributeTypeCommon
                        ? found.IdAttribute : (object)found.Value;
            }
            return ReviewField(obj, type);
        }

        static ChangesetExtendedInfo ToExtended(RepositoryData rep, ChangesetInfo cset)
        {
            ChangesetExtendedInfo result = new ChangesetExtendedInfo();
            rep.Init(result, cset.Id, cset.GUID, cset.UtcTimeStamp);
            result.Owner = cset.Owner;
            result.Comment = cset.Comment;
            result.ChangesetId = cset.ChangesetId;
            result.BranchId = cset.BranchId;
            result.RootRevId = cset.RootRevId;
            result.ParentId = cset.ParentId;
            result.bIsComplete = cset.bIsComplete;
            result.BranchName = rep.FindBranch(cset.BranchId).Name;
            return result;
        }

        static ReviewCommentInfo ToReviewComment(RepositoryData rep, CodeReviewCommentInfo comment)
        {
            ReviewCommentInfo result = new ReviewCommentInfo();
            rep.Init(result, comment.Id, comment.GUID, comment.UtcTimeStamp);
            result.Owner = comment.Owner;
            result.Comment = comment.Comment;
            result.ReviewId = comment.ReviewId;
            result.RevisionId = comment.RevisionId;
            result.LocationSpec = comment.LocationSpec;
            return result;
        }

        static MarkerExtendedInfo ToExtended(RepositoryData rep, MarkerInfo label)
        {
            MarkerExtendedInfo result = new MarkerExtendedInfo();
            rep.Init(result, label.Id, label.GUID, label.UtcTimeStamp);
            result.Owner = label.Owner;
            result.Comment = label.Comment;
            result.Name = label.Name;
            result.Changeset = label.Changeset;
            result.BranchId = rep.FindChangeset(label.Changeset).BranchId;
            result.BranchName = rep.FindBranch(result.BranchId).Name;
            return result;
        }
    }
}
