/*
 * Checks a parsed find query against a fixed schema of queryable object types and prepares its
 * predicates for evaluation. DoSemanticAnalysis resolves the object type and the order-by field,
 * then may rewrite the query. A merge request query gets hidden status, destination and
 * target-type conditions, and a comment query has "line" turned into "Location". After that it
 * types every predicate and checks each value through AttributeChecker.
 * DoResolutionBasedInRepositoryInfo is a separate pass that resolves predicate values with
 * repository-backed resolvers, and GetObjectList renders the same schema as text. Each entry point
 * builds its own SemanticInfo, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;

namespace Codice.CM.Common
{
    /// <summary>
    /// Static entry points for the semantic stage of find queries. Each call works only on the
    /// Query passed in and on a SemanticInfo it builds for itself.
    /// </summary>
    public static class QuerySemanticManager
    {
        /// <summary>
        /// The steps run in a fixed order. The object type must be set first because the order-by
        /// check, both filter tests and the attribute table all depend on it. Both rewrites run
        /// before the null-conditions return, so an injected merge request filter is typed and
        /// checked like user conditions. The line-to-location rename runs before field types are
        /// assigned, because only "Location" is a registered comment attribute. A failure at any
        /// step throws CmException and leaves the query partly updated.
        /// </summary>
        public static void DoSemanticAnalysis(
            Query q,
            string stringQuery,
            string customDateFormat,
            IUnityOrgResolver unityOrgResolver)
        {
            // Builds the whole schema from scratch on every call, with new dictionaries each time,
            // so callers share no mutable state.
            SemanticInfo st = SemanticInfo.Build();

            // Check for a valid type with a valid attributes name...
            q.ObjectType = GetObjectType(
                q.ObjectName,
                st.ObjectNames,
                st.ObjectAlias);

            // Check for a valid order field name...
            q.OrderByFieldType = GetOrderByFieldType(
                q.ObjectType,
                q.ObjectName,
                q.OrderByFieldName,
                st.SortingFields);

            // Check if the query is in fact searching for conventional
            // merge requests (including legacy) and hide the conditions
            // needed from the user-facing query language
            if (FindMergeRequestFilter.IsFindMergeRequestQuery(q))
                FindMergeRequestFilter.InjectMergeRequestFilter(q);

            // Check if the query is targeted at finding comments
            // and convert the user facing 'line' into our internal
            // 'location' representation
            if (FindCommentFilter.IsFindCommentFilter(q))
                FindCommentFilter.TranslateLineToLocationFilterIfNeeded(q, stringQuery);

            // If no conditions in the find query, we have nothing more
            // to do here.
            if (q.Conditions == null)
                return;

            // Initialize the conditions with the right object info dictionary...
            ObjectTypeAttributes ata = st.Objects[q.ObjectType];

            // Loop over each predicate, initializing the properties
            // that were initialized during the parsing phase...
            Predicate[] preds = q.Conditions.GetPredicates();

            foreach (Predicate p in preds)
            {
                // FieldType has to be set before IsGuidListPredicate runs on the next lines,
                // because that test rejects any predicate whose type is not Guid.
                p.FieldType = ata.GetAttributeType(p.FieldName);

                // A GUID list predicate is allowed only as the sole predicate. For example, a lone
                // guid = 'list...' query passes, but adding "and date > ..." makes preds.Length 2
                // and throws.
                if (IsGuidListPredicate(p))
                {
                    if (preds.Length > 1)
                        throw new CmException("FIND_LIST_GUID_CONDITION_IS_NOT_ALONE");
                }
            }

            // Value checking comes last because CheckAttribute receives predicates whose FieldType
            // was assigned by the loop above.
            ResolvePredicates(q, stringQuery, customDateFormat, unityOrgResolver);
        }

        /// <summary>
        /// Second resolution pass that hands each predicate value to the supplied spec,
        /// object-spec, seid and organization resolvers. It builds no SemanticInfo and assigns no
        /// FieldType, so it works on the predicates as they stand. A query without conditions is
        /// left untouched.
        /// </summary>
        public static void DoResolutionBasedInRepositoryInfo(
            Query q,
            string stringQuery,
            AttributeChecker.ISpecGenerator specGen,
            AttributeChecker.IObjectSpecResolver specResolver,
            AttributeChecker.ISeidResolver seidResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            // If no conditions in the find query, we have nothing more
            // to do here.
            if (q.Conditions == null)
                return;

            // Get the list of predicates to evaluate...
            Predicate[] preds = q.Conditions.GetPredicates();

            // For a between predicate both bounds need resolving. For any other predicate Object2
            // is skipped and only Object1 is passed on.
            foreach (Predicate p in preds)
            {
                AttributeChecker.ResolveAtributteForRepository(p, p.Object1, stringQuery,
                    specGen, specResolver, seidResolver, unityOrgResolver);

                if (!p.isBetween())
                    continue;

                AttributeChecker.ResolveAtributteForRepository(p, p.Object2, stringQuery,
                    specGen, specResolver, seidResolver, unityOrgResolver);
            }
        }

        /// <summary>
        /// Renders the schema as plain text: each canonical object name in upper case, its
        /// attributes indented by a tab, and a blank line after each block. Aliases are not listed.
        /// "mergerequest" is registered as a canonical name, so it appears as its own block with
        /// the same attributes as REVIEW.
        /// </summary>
        public static string GetObjectList()
        {
            SemanticInfo st = SemanticInfo.Build();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Copies the keys so they can be sorted. Dictionary enumeration order is not defined,
            // and sorting makes the output order stable.
            List<string> objList = new List<string>(st.ObjectNames.Keys);
            objList.Sort();

            foreach (string objName in objList)
            {
                // Looks up in two steps, from name to enum value and from enum value to attribute
                // table. Build registers an Objects entry for every enum value it puts in
                // ObjectNames, so this indexer does not miss.
                ObjectTypeAttributes oa = st.Objects[st.ObjectNames[objName]];

                // Lines end in a literal "\n" rather than Environment.NewLine, so the text is the
                // same on every platform.
                sb.AppendFormat("{0}\n", objName.ToUpperInvariant());

                IList<string> attList = oa.GetAttributeList();

                foreach (string s in attList)
                    sb.AppendFormat("\t{0}\n", s);

                sb.Append("\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs AttributeChecker.CheckAttribute on each predicate value, with the raw query text,
        /// the custom date format and the organization resolver. The checker sees the FieldType
        /// that DoSemanticAnalysis assigned just before.
        /// </summary>
        static void ResolvePredicates(
            Query q,
            string stringQuery,
            string customDateFormat,
            IUnityOrgResolver unityOrgResolver)
        {
            // If no conditions in the find query, we have nothing more
            // to do here.
            if (q.Conditions == null)
                return;

            // Get the list of predicates to evaluate...
            Predicate[] preds = q.Conditions.GetPredicates();

            foreach (Predicate p in preds)
            {
                AttributeChecker.CheckAttribute(p, p.Object1, stringQuery, customDateFormat,
                    unityOrgResolver);

                // Object2 is only a second operand for between predicates, so the upper bound is
                // checked only in that case.
                if (!p.isBetween())
                    continue;

                AttributeChecker.CheckAttribute(p, p.Object2, stringQuery, customDateFormat,
                    unityOrgResolver);
            }
        }

        /// <summary>
        /// Canonical names are tried first, then aliases, and both lookups ignore case. For
        /// example, "Labels" misses ObjectNames, matches the "labels" alias and yields Marker. An
        /// unknown name throws CmException with the FIND_TYPE_NOT_EXISTS key and the name as its
        /// argument.
        /// </summary>
        static EnumQueryObjectType GetObjectType(
            string objName,
            Dictionary<string, EnumQueryObjectType> objectNames,
            Dictionary<string, EnumQueryObjectType> objectAlias)
        {
            if (objectNames.ContainsKey(objName))
                return objectNames[objName];

            if (objectAlias.ContainsKey(objName))
                return objectAlias[objName];

            throw new CmException("FIND_TYPE_NOT_EXISTS", new object[] { objName });
        }

        /// <summary>
        /// Maps the order-by text to an attribute type and accepts it only if that type is in the
        /// object's sorting list. An empty or null name returns Id at once without consulting the
        /// list, so every object type can be queried without an explicit order. Any non-empty order
        /// on a type with no sorting list, such as revision, throws.
        /// </summary>
        static EnumQueryAttributeType GetOrderByFieldType(
            EnumQueryObjectType objectType,
            string objectName,
            string fieldName,
            Dictionary<EnumQueryObjectType, List<EnumQueryAttributeType>> sorting)
        {
            //if fieldName == null (not defined) by default will be sorted by id

            if (string.IsNullOrEmpty(fieldName))
                return EnumQueryAttributeType.Id;

            // Guid serves as the value for an unrecognised name. No sorting list built by
            // SemanticInfo contains Guid, so a name matching none of the checks below reaches the
            // exception.
            EnumQueryAttributeType at = EnumQueryAttributeType.Guid;

            // Each comparison ignores case and the checks are independent ifs. The names are all
            // distinct, so at most one assignment takes effect. "status" and "codereviewstatus"
            // both map to ReviewStatus.
            if (string.Compare(fieldName, "id", true) == 0)
                at = EnumQueryAttributeType.Id;
            if (string.Compare(fieldName, "date", true) == 0)
                at = EnumQueryAttributeType.Date;
            if (string.Compare(fieldName, "changesetid", true) == 0)
                at = EnumQueryAttributeType.ChangesetId;
            if (string.Compare(fieldName, "branchname", true) == 0)
                at = EnumQueryAttributeType.BranchName;
            if (string.Compare(fieldName, "status", true) == 0
                || string.Compare(fieldName, "codereviewstatus", true) == 0)
                at = EnumQueryAttributeType.ReviewStatus;
            if (string.Compare(fieldName, "mergerequeststatus", true) == 0)
                at = EnumQueryAttributeType.ReviewMergeRequestStatus;
            if (string.Compare(fieldName, "modifieddate", true) == 0)
                at = EnumQueryAttributeType.ReviewModifiedDate;
            if (string.Compare(fieldName, "labelname", true) == 0)
                at = EnumQueryAttributeType.MarkerName;

            List<EnumQueryAttributeType> ol;

            // Example: "labelname" on a label query maps to MarkerName, which is in Marker's list
            // {Date, MarkerName}, so it is returned. The same name on a branch query fails,
            // because Branch's list is {Id, Date, BranchName}. TryGetValue is false for object
            // types that have no sorting entry.
            if (sorting.TryGetValue(objectType, out ol) && ol.Contains(at))
                return at;

            // The error carries the object name as typed by the user, not the resolved enum value,
            // together with the field name.
            throw new CmException("FIND_ORDERBY_NOT_VALID", new object[] { objectName, fieldName });
        }

        /// <summary>
        /// A predicate counts as a GUID list only when it is a plain equality on a Guid field with
        /// a single string value. Any other operator, a second operand or a non-string value makes
        /// it an ordinary predicate.
        /// </summary>
        static bool IsGuidListPredicate(Predicate p)
        {
            if (p.FieldType != EnumQueryAttributeType.Guid)
                return false;

            // The operator test is an ordinal string comparison, so only the exact text "="
            // qualifies.
            if (p.Operator != "=")
                return false;

            if (p.Object2 != null)
                return false;

            if (!(p.Object1.QueryValue is string))
                return false;

            // The prefix test ignores case, so values beginning with "list" or "LIST" both
            // qualify.
            return ((string)p.Object1.QueryValue).StartsWith("list", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Holds the schema of the query language. Objects maps each object type to its attribute
        /// table, and the two name dictionaries map user text to an object type. SortingFields
        /// lists which attribute types an object may be ordered by. Instances are created only
        /// through Build.
        /// </summary>
        class SemanticInfo
        {
            /// <summary>
            /// Keyed by enum value. Several user-facing names can share one entry, for example
            /// "review" and "mergerequest" both reach the Review table.
            /// </summary>
            internal readonly Dictionary<EnumQueryObjectType, ObjectTypeAttributes> Objects =
                new Dictionary<EnumQueryObjectType, ObjectTypeAttributes>();

            /// <summary>
            /// Canonical object names, compared ignoring case with invariant culture. GetObjectList
            /// lists only these keys.
            /// </summary>
            internal readonly Dictionary<string, EnumQueryObjectType> ObjectNames =
                new Dictionary<string, EnumQueryObjectType>(StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Alternative spellings, compared ignoring case. A key found in ObjectNames takes
            /// precedence over the same key here.
            /// </summary>
            internal readonly Dictionary<string, EnumQueryObjectType> ObjectAlias =
                new Dictionary<string, EnumQueryObjectType>(StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Only Marker, Branch, Changeset, Review and ChangeReviewComment get entries, so an
            /// explicit order-by on any other type is rejected.
            /// </summary>
            internal readonly Dictionary<EnumQueryObjectType, List<EnumQueryAttributeType>> SortingFields =
                new Dictionary<EnumQueryObjectType, List<EnumQueryAttributeType>>();

            private SemanticInfo()
            {
            }

            /// <summary>
            /// Each block below creates an attribute table, registers it under its enum value, then
            /// adds a canonical name and any aliases. Dictionary.Add throws on a duplicate key, so
            /// reusing a name or alias within one dictionary makes every Build call fail. Several
            /// attribute names may map to the same attribute type.
            /// </summary>
            internal static SemanticInfo Build()
            {
                SemanticInfo result = new SemanticInfo();

                // Revision attributes. Besides its own fields, a revision can be filtered by the
                // owning changeset, branch and item, by common attribute values and by the
                // replication origin fields.
                ObjectTypeAttributes ar = new ObjectTypeAttributes();
                ar.AddAttribute("ID", EnumQueryAttributeType.Id);
                ar.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                ar.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                ar.AddAttribute("Type", EnumQueryAttributeType.RevisionType);
                ar.AddAttribute("Date", EnumQueryAttributeType.Date);
                ar.AddAttribute("Size", EnumQueryAttributeType.RevisionSize);
                ar.AddAttribute("Changeset", EnumQueryAttributeType.RevisionChangeset);
                ar.AddAttribute("Branch", EnumQueryAttributeType.RevisionBranch);
                ar.AddAttribute("Item", EnumQueryAttributeType.RevisionItem);
                ar.AddAttribute("ItemId", EnumQueryAttributeType.RevisionItemId);
                ar.AddAttribute("Parent", EnumQueryAttributeType.RevisionParent);
                ar.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                ar.AddAttribute("ReturnParent", EnumQueryAttributeType.RevisionReturnParent);
                ar.AddAttribute("Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                ar.AddAttribute("AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                ar.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                ar.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                ar.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                ar.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                ar.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);
                ar.AddAttribute("WorkspaceCheckoutId", EnumQueryAttributeType.RevisionWokspaceCheckoutId);
                ar.AddAttribute("Archived", EnumQueryAttributeType.RevisionArchived);
                ar.AddAttribute("Shelve", EnumQueryAttributeType.RevisionShelve);

                // The three name keys "revision", "revs" and "revisions" all resolve to Revision.
                result.Objects.Add(EnumQueryObjectType.Revision, ar);
                result.ObjectNames.Add("revision", EnumQueryObjectType.Revision);
                result.ObjectAlias.Add("revs", EnumQueryObjectType.Revision);
                result.ObjectAlias.Add("revisions", EnumQueryObjectType.Revision);

                ObjectTypeAttributes at = new ObjectTypeAttributes();
                at.AddAttribute("ID", EnumQueryAttributeType.Id);
                at.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                // "Branch" and "Branchid" map to the same attribute type, so either spelling
                // yields an identical FieldType.
                at.AddAttribute("Branch", EnumQueryAttributeType.MarkerBranch);
                at.AddAttribute("Branchid", EnumQueryAttributeType.MarkerBranch);
                at.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                at.AddAttribute("Date", EnumQueryAttributeType.Date);
                at.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                at.AddAttribute("Name", EnumQueryAttributeType.MarkerName);
                at.AddAttribute("Changeset", EnumQueryAttributeType.MarkerChangeset);
                at.AddAttribute("Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                at.AddAttribute("AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                at.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                at.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                at.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                at.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                at.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);

                result.Objects.Add(EnumQueryObjectType.Marker, at);
                result.ObjectNames.Add("marker", EnumQueryObjectType.Marker);
                result.ObjectAlias.Add("markers", EnumQueryObjectType.Marker);
                // Labels are exposed under the marker type, so "label" and "labels" are aliases
                // and the order-by name "labelname" maps to MarkerName.
                result.ObjectAlias.Add("label", EnumQueryObjectType.Marker);
                result.ObjectAlias.Add("labels", EnumQueryObjectType.Marker);

                // Markers can be ordered only by date or by name. An order by "id" on a label
                // query throws, even though Id is a marker attribute.
                List<EnumQueryAttributeType> authList = new List<EnumQueryAttributeType>();
                authList.Add(EnumQueryAttributeType.Date);
                authList.Add(EnumQueryAttributeType.MarkerName);

                result.SortingFields.Add(EnumQueryObjectType.Marker, authList);


                ObjectTypeAttributes aa = new ObjectTypeAttributes();
                aa.AddAttribute("ID", EnumQueryAttributeType.Id);
                aa.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                aa.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                aa.AddAttribute("Date", EnumQueryAttributeType.Date);
                aa.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                aa.AddAttribute("Hidden", EnumQueryAttributeType.BranchHidden);
                aa.AddAttribute("Name", EnumQueryAttributeType.BranchName);
                aa.AddAttribute("Parent", EnumQueryAttributeType.BranchParent);
                aa.AddAttribute("Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                aa.AddAttribute("AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                aa.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                aa.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                aa.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                aa.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                aa.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);
                aa.AddAttribute("Item", EnumQueryAttributeType.BranchItem);
                aa.AddAttribute("Changesets", EnumQueryAttributeType.BranchChangesets);

                result.Objects.Add(EnumQueryObjectType.Branch, aa);
                result.ObjectNames.Add("branch", EnumQueryObjectType.Branch);
                result.ObjectAlias.Add("branches", EnumQueryObjectType.Branch);

                // A new list is assigned rather than the Marker list being cleared, because that
                // list object is still referenced from SortingFields.
                authList = new List<EnumQueryAttributeType>();
                authList.Add(EnumQueryAttributeType.Id);
                authList.Add(EnumQueryAttributeType.Date);
                authList.Add(EnumQueryAttributeType.BranchName);

                result.SortingFields.Add(EnumQueryObjectType.Branch, authList);

                ObjectTypeAttributes tp = new ObjectTypeAttributes();
                tp.AddAttribute("ID", EnumQueryAttributeType.Id);
                tp.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                tp.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                tp.AddAttribute("Date", EnumQueryAttributeType.Date);
                tp.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                // Attribute-type objects use their own enum values for Name, Source and Value,
                // distinct from the values used by attribute instances further down.
                tp.AddAttribute("Name", EnumQueryAttributeType.AttributeEntityName);
                tp.AddAttribute("Source", EnumQueryAttributeType.AttributeEntitySource);
                tp.AddAttribute("Value", EnumQueryAttributeType.AttributeEntityValue);
                tp.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                tp.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                tp.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                tp.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                tp.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);

                result.Objects.Add(EnumQueryObjectType.AttributeEntity, tp);
                result.ObjectNames.Add("attributetype", EnumQueryObjectType.AttributeEntity);
                result.ObjectAlias.Add("attributetypes", EnumQueryObjectType.AttributeEntity);
                result.ObjectAlias.Add("attributeentity", EnumQueryObjectType.AttributeEntity);
                result.ObjectAlias.Add("attributeentities", EnumQueryObjectType.AttributeEntity);

                ObjectTypeAttributes ta = new ObjectTypeAttributes();
                ta.AddAttribute("ID", EnumQueryAttributeType.Id);
                ta.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                ta.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                ta.AddAttribute("Date", EnumQueryAttributeType.Date);
                ta.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                ta.AddAttribute("Name", EnumQueryAttributeType.LinkEntityName);
                ta.AddAttribute("Source", EnumQueryAttributeType.LinkEntitySource);
                ta.AddAttribute("Destination", EnumQueryAttributeType.LinkEntityDestination);

                result.Objects.Add(EnumQueryObjectType.LinkEntity, ta);
                result.ObjectNames.Add("linktype", EnumQueryObjectType.LinkEntity);
                result.ObjectAlias.Add("linktypes", EnumQueryObjectType.LinkEntity);
                result.ObjectAlias.Add("linkentity", EnumQueryObjectType.LinkEntity);
                result.ObjectAlias.Add("linkentities", EnumQueryObjectType.LinkEntity);

                ObjectTypeAttributes ch = new ObjectTypeAttributes();
                ch.AddAttribute("ID", EnumQueryAttributeType.Id);
                ch.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                ch.AddAttribute("ChangesetId", EnumQueryAttributeType.ChangesetId);
                ch.AddAttribute("Branch", EnumQueryAttributeType.ChangesetBranch);
                ch.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                ch.AddAttribute("Date", EnumQueryAttributeType.Date);
                ch.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                // IgnoreHidden and OnlyWithRevisions are registered as attributes of changesets,
                // so they are typed and checked like any other predicate field.
                ch.AddAttribute("IgnoreHidden", EnumQueryAttributeType.ChangesetIgnoreHidden);
                ch.AddAttribute("Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                ch.AddAttribute("AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                ch.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                ch.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                ch.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                ch.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                ch.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);
                ch.AddAttribute("OnlyWithRevisions", EnumQueryAttributeType.ChangesetOnlyWithRevisions);
                ch.AddAttribute("Parent", EnumQueryAttributeType.ChangesetParent);
                ch.AddAttribute("ReturnParent", EnumQueryAttributeType.ChangesetReturnParent);

                result.Objects.Add(EnumQueryObjectType.Changeset, ch);
                result.ObjectNames.Add("changeset", EnumQueryObjectType.Changeset);
                result.ObjectAlias.Add("changesets", EnumQueryObjectType.Changeset);

                // Changesets can be ordered by Id, Date or ChangesetId. The order-by text
                // "changesetid" maps to ChangesetId.
                List<EnumQueryAttributeType> chList = new List<EnumQueryAttributeType>();
                chList.Add(EnumQueryAttributeType.Id);
                chList.Add(EnumQueryAttributeType.Date);
                chList.Add(EnumQueryAttributeType.ChangesetId);

                result.SortingFields.Add(EnumQueryObjectType.Changeset, chList);

                ObjectTypeAttributes sh = new ObjectTypeAttributes();
                sh.AddAttribute("ID", EnumQueryAttributeType.Id);
                sh.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                sh.AddAttribute("ShelveId", EnumQueryAttributeType.ShelveId);
                // A shelve's "Parent" maps to the same ChangesetParent attribute type used by
                // changesets.
                sh.AddAttribute("Parent", EnumQueryAttributeType.ChangesetParent);
                sh.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                sh.AddAttribute("Date", EnumQueryAttributeType.Date);
                sh.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                sh.AddAttribute("Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                sh.AddAttribute("AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                sh.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                sh.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                sh.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                sh.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                sh.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);

                result.Objects.Add(EnumQueryObjectType.Shelve, sh);
                result.ObjectNames.Add("shelve", EnumQueryObjectType.Shelve);
                result.ObjectAlias.Add("shelves", EnumQueryObjectType.Shelve);

                // Users have no ID or GUID attributes, so a GUID list predicate cannot be formed
                // on this type.
                ObjectTypeAttributes uah = new ObjectTypeAttributes();
                uah.AddAttribute("Name", EnumQueryAttributeType.UserName);
                uah.AddAttribute("Code", EnumQueryAttributeType.UserCode);
                uah.AddAttribute("Active", EnumQueryAttributeType.UserActive);
                uah.AddAttribute("Group", EnumQueryAttributeType.UserGroup);

                result.Objects.Add(EnumQueryObjectType.User, uah);
                result.ObjectNames.Add("user", EnumQueryObjectType.User);
                result.ObjectAlias.Add("users", EnumQueryObjectType.User);

                ObjectTypeAttributes la = new ObjectTypeAttributes();
                la.AddAttribute("ID", EnumQueryAttributeType.Id);
                la.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                la.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                la.AddAttribute("Date", EnumQueryAttributeType.Date);
                la.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                la.AddAttribute("Type", EnumQueryAttributeType.LinkType);
                la.AddAttribute("SrcObj", EnumQueryAttributeType.LinkSrcObj);
                la.AddAttribute("DstObj", EnumQueryAttributeType.LinkDstObj);

                result.Objects.Add(EnumQueryObjectType.Link, la);
                result.ObjectNames.Add("link", EnumQueryObjectType.Link);
                result.ObjectAlias.Add("links", EnumQueryObjectType.Link);

                ObjectTypeAttributes mla = new ObjectTypeAttributes();
                mla.AddAttribute("ID", EnumQueryAttributeType.Id);
                mla.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                mla.AddAttribute("Date", EnumQueryAttributeType.Date);
                mla.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                mla.AddAttribute("Type", EnumQueryAttributeType.LinkType);
                mla.AddAttribute("SrcBranch", EnumQueryAttributeType.MergeSrcBranch);
                mla.AddAttribute("DstBranch", EnumQueryAttributeType.MergeDstBranch);
                mla.AddAttribute("SrcChangeset", EnumQueryAttributeType.MergeSrcChangeset);
                mla.AddAttribute("DstChangeset", EnumQueryAttributeType.MergeDstChangeset);

                result.Objects.Add(EnumQueryObjectType.Merge, mla);
                result.ObjectNames.Add("merge", EnumQueryObjectType.Merge);
                result.ObjectAlias.Add("merges", EnumQueryObjectType.Merge);

                ObjectTypeAttributes nrta = new ObjectTypeAttributes();
                nrta.AddAttribute("ID", EnumQueryAttributeType.Id);
                nrta.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                nrta.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                nrta.AddAttribute("Date", EnumQueryAttributeType.Date);
                nrta.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                // "Type", "SrcObj" and "Value" on attribute instances map to AttributeType,
                // AttributeSrcObj and AttributeValue. These differ from the AttributeTypeCommon
                // and AttributeValueCommon used on other objects.
                nrta.AddAttribute("Type", EnumQueryAttributeType.AttributeType);
                nrta.AddAttribute("SrcObj", EnumQueryAttributeType.AttributeSrcObj);
                nrta.AddAttribute("Value", EnumQueryAttributeType.AttributeValue);

                result.Objects.Add(EnumQueryObjectType.Attribute, nrta);
                result.ObjectNames.Add("attribute", EnumQueryObjectType.Attribute);
                result.ObjectAlias.Add("attributes", EnumQueryObjectType.Attribute);
                result.ObjectAlias.Add("attr", EnumQueryObjectType.Attribute);

                ObjectTypeAttributes ra = new ObjectTypeAttributes();
                ra.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                ra.AddAttribute("Date", EnumQueryAttributeType.Date);
                // Removed entries reuse the revision attribute types for changeset, branch and
                // item, and MoveSrcDirRev for the directory revision.
                ra.AddAttribute("DirRev", EnumQueryAttributeType.MoveSrcDirRev);
                ra.AddAttribute("Changeset", EnumQueryAttributeType.RevisionChangeset);
                ra.AddAttribute("Branch", EnumQueryAttributeType.RevisionBranch);
                ra.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                ra.AddAttribute("Item", EnumQueryAttributeType.RevisionItem);
                ra.AddAttribute("ItemId", EnumQueryAttributeType.RevisionItemId);

                result.Objects.Add(EnumQueryObjectType.RemovedRealization, ra);
                result.ObjectNames.Add("removed", EnumQueryObjectType.RemovedRealization);
                result.ObjectAlias.Add("rm", EnumQueryObjectType.RemovedRealization);

                ObjectTypeAttributes ma = new ObjectTypeAttributes();
                ma.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                ma.AddAttribute("Date", EnumQueryAttributeType.Date);
                ma.AddAttribute("SrcDirRev", EnumQueryAttributeType.MoveSrcDirRev);
                ma.AddAttribute("SrcChangeset", EnumQueryAttributeType.MoveSrcChangeset);
                ma.AddAttribute("SrcBranch", EnumQueryAttributeType.MoveSrcBranch);
                ma.AddAttribute("DstDirRev", EnumQueryAttributeType.MoveDstDirRev);
                ma.AddAttribute("DstChangeset", EnumQueryAttributeType.MoveDstChangeset);
                ma.AddAttribute("DstBranch", EnumQueryAttributeType.MoveDstBranch);
                ma.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                ma.AddAttribute("Item", EnumQueryAttributeType.RevisionItem);
                ma.AddAttribute("ItemId", EnumQueryAttributeType.RevisionItemId);

                result.Objects.Add(EnumQueryObjectType.MoveRealization, ma);
                result.ObjectNames.Add("moved", EnumQueryObjectType.MoveRealization);
                result.ObjectAlias.Add("mv", EnumQueryObjectType.MoveRealization);

                ObjectTypeAttributes repl1 = new ObjectTypeAttributes();
                // On replication sources "ID" maps to SourceId rather than the generic Id type, so
                // the order-by default of Id is not in a sorting list here. No sorting list exists
                // for this type anyway.
                repl1.AddAttribute("ID", EnumQueryAttributeType.SourceId);
                repl1.AddAttribute("Server", EnumQueryAttributeType.SourceServer);
                repl1.AddAttribute("RepositoryName", EnumQueryAttributeType.SourceRepository);

                result.Objects.Add(EnumQueryObjectType.ReplicationSource, repl1);
                result.ObjectNames.Add("replicationsource", EnumQueryObjectType.ReplicationSource);
                result.ObjectAlias.Add("replsource", EnumQueryObjectType.ReplicationSource);
                result.ObjectAlias.Add("source", EnumQueryObjectType.ReplicationSource);

                ObjectTypeAttributes repl2 = new ObjectTypeAttributes();
                repl2.AddAttribute("ID", EnumQueryAttributeType.ReplicationLogId);
                repl2.AddAttribute("Date", EnumQueryAttributeType.ReplicationLogDate);
                repl2.AddAttribute("Owner", EnumQueryAttributeType.ReplicationLogOwner);
                repl2.AddAttribute("Package", EnumQueryAttributeType.ReplicationLogPackage);
                repl2.AddAttribute("Branch", EnumQueryAttributeType.ReplicationLogBranch);
                repl2.AddAttribute("Server", EnumQueryAttributeType.SourceServer);
                repl2.AddAttribute("RepositoryName", EnumQueryAttributeType.SourceRepository);

                result.Objects.Add(EnumQueryObjectType.ReplicationLog, repl2);
                result.ObjectNames.Add("replicationlog", EnumQueryObjectType.ReplicationLog);
                result.ObjectAlias.Add("replication", EnumQueryObjectType.ReplicationLog);

                ObjectTypeAttributes rv = new ObjectTypeAttributes();
                rv.AddAttribute("Id", EnumQueryAttributeType.Id);
                rv.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                rv.AddAttribute("Date", EnumQueryAttributeType.Date);
                rv.AddAttribute("ModifiedDate", EnumQueryAttributeType.ReviewModifiedDate);
                rv.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                rv.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                rv.AddAttribute("Title", EnumQueryAttributeType.ReviewTitle);
                // "Reviewer" and "Assignee" are two names for the same attribute type, as are
                // "Status" and "CodeReviewStatus".
                rv.AddAttribute("Reviewer", EnumQueryAttributeType.ReviewAssignee);
                rv.AddAttribute("Assignee", EnumQueryAttributeType.ReviewAssignee);
                rv.AddAttribute("Status", EnumQueryAttributeType.ReviewStatus);
                rv.AddAttribute("CodeReviewStatus", EnumQueryAttributeType.ReviewStatus);
                rv.AddAttribute("Target", EnumQueryAttributeType.ReviewTarget);
                rv.AddAttribute("TargetId", EnumQueryAttributeType.ReviewTargetId);
                rv.AddAttribute("TargetType", EnumQueryAttributeType.ReviewTargetType);
                // MergeRequestStatus, Destination and TargetType are the field names that
                // BuildMergeRequestFilter injects, so they have to stay registered here for
                // injected predicates to get a type.
                rv.AddAttribute("MergeRequestStatus", EnumQueryAttributeType.ReviewMergeRequestStatus);
                rv.AddAttribute("Destination", EnumQueryAttributeType.ReviewMergeDestinationBranch);

                result.Objects.Add(EnumQueryObjectType.Review, rv);
                result.ObjectNames.Add("review", EnumQueryObjectType.Review);
                result.ObjectAlias.Add("reviews", EnumQueryObjectType.Review);
                // "mergerequest" is added as a canonical name rather than an alias. It resolves to
                // Review, and FindMergeRequestFilter tells the two apart only through the name the
                // user typed.
                result.ObjectNames.Add("mergerequest", EnumQueryObjectType.Review);
                result.ObjectAlias.Add("mergerequests", EnumQueryObjectType.Review);

                // Review ordering accepts "date", "modifieddate", "status"/"codereviewstatus" and
                // "mergerequeststatus".
                List<EnumQueryAttributeType> reviewSortFields = new List<EnumQueryAttributeType>();
                reviewSortFields.Add(EnumQueryAttributeType.Date);
                reviewSortFields.Add(EnumQueryAttributeType.ReviewModifiedDate);
                reviewSortFields.Add(EnumQueryAttributeType.ReviewStatus);
                reviewSortFields.Add(EnumQueryAttributeType.ReviewMergeRequestStatus);

                result.SortingFields.Add(EnumQueryObjectType.Review, reviewSortFields);

                ObjectTypeAttributes rc = new ObjectTypeAttributes();
                rc.AddAttribute("Id", EnumQueryAttributeType.Id);
                rc.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                rc.AddAttribute("Date", EnumQueryAttributeType.Date);
                rc.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                rc.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                rc.AddAttribute("RevisionId", EnumQueryAttributeType.CommentRevisionId);
                rc.AddAttribute("ReviewId", EnumQueryAttributeType.CommentReviewId);
                rc.AddAttribute("Review", EnumQueryAttributeType.CommentReviewId);
                // "Location" is the field that a user-supplied "line" condition is renamed to on
                // comment queries.
                rc.AddAttribute("Location", EnumQueryAttributeType.CommentLocationSpec);

                result.Objects.Add(EnumQueryObjectType.ReviewComment, rc);
                result.ObjectNames.Add("reviewcomment", EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("reviewcomments", EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("revcomm", EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("revcom", EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("rc", EnumQueryObjectType.ReviewComment);

                ObjectTypeAttributes cc = new ObjectTypeAttributes();
                cc.AddAttribute("Id", EnumQueryAttributeType.Id);
                cc.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                cc.AddAttribute("Date", EnumQueryAttributeType.Date);
                cc.AddAttribute("ModifiedDate", EnumQueryAttributeType.CommentModifiedDate);
                cc.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                cc.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                cc.AddAttribute("RevisionId", EnumQueryAttributeType.CommentRevisionId);
                cc.AddAttribute("ReviewId", EnumQueryAttributeType.CommentReviewId);
                cc.AddAttribute("Review", EnumQueryAttributeType.CommentReviewId);
                cc.AddAttribute("Location", EnumQueryAttributeType.CommentLocationSpec);
                cc.AddAttribute("Parent", EnumQueryAttributeType.CommentParentId);
                cc.AddAttribute("Type", EnumQueryAttributeType.CommentType);
                cc.AddAttribute("Changeset", EnumQueryAttributeType.CommentChangesetId);
                cc.AddAttribute("AppliedInChangeset", EnumQueryAttributeType.CommentAppliedInChangesetId);

                result.Objects.Add(EnumQueryObjectType.ChangeReviewComment, cc);
                result.ObjectNames.Add("changereviewcomment", EnumQueryObjectType.ChangeReviewComment);
                result.ObjectAlias.Add("changereviewcomments", EnumQueryObjectType.ChangeReviewComment);
                result.ObjectAlias.Add("crc", EnumQueryObjectType.ChangeReviewComment);

                // ChangeReviewComment accepts CommentReviewId, Date and CommentModifiedDate as
                // sort types.
                List<EnumQueryAttributeType> ccSortFields = new List<EnumQueryAttributeType>();
                ccSortFields.Add(EnumQueryAttributeType.CommentReviewId);
                ccSortFields.Add(EnumQueryAttributeType.Date);
                ccSortFields.Add(EnumQueryAttributeType.CommentModifiedDate);

                result.SortingFields.Add(EnumQueryObjectType.ChangeReviewComment, ccSortFields);

                ObjectTypeAttributes sp = new ObjectTypeAttributes();
                sp.AddAttribute("ID", EnumQueryAttributeType.Id);
                // Secured paths expose their own Path and Tag attribute types next to the generic
                // id, date and owner.
                sp.AddAttribute("Path", EnumQueryAttributeType.SecuredPath);
                sp.AddAttribute("Tag", EnumQueryAttributeType.SecuredPathTag);
                sp.AddAttribute("Date", EnumQueryAttributeType.Date);
                sp.AddAttribute("Owner", EnumQueryAttributeType.Owner);

                result.Objects.Add(EnumQueryObjectType.SecuredPath, sp);
                result.ObjectNames.Add("securedpath", EnumQueryObjectType.SecuredPath);
                result.ObjectAlias.Add("securedpaths", EnumQueryObjectType.SecuredPath);
                result.ObjectAlias.Add("secpath", EnumQueryObjectType.SecuredPath);
                result.ObjectAlias.Add("secpaths", EnumQueryObjectType.SecuredPath);
                result.ObjectAlias.Add("sp", EnumQueryObjectType.SecuredPath);

                return result;
            }
        }

        /// <summary>
        /// Rewrites user "line" conditions on comment queries into the internal zero-based
        /// "Location" condition, before field types are assigned.
        /// </summary>
        static class FindCommentFilter
        {
            /// <summary>
            /// LINE_FIELD is matched ignoring case. LOCATION_FIELD is written exactly as the
            /// "Location" attribute registered on both comment object types.
            /// </summary>
            const string LINE_FIELD = "line";
            const string LOCATION_FIELD = "Location";

            /// <summary>
            /// Applies to both review comments and change review comments, which are told apart by
            /// the resolved object type rather than the typed name.
            /// </summary>
            internal static bool IsFindCommentFilter(Query q)
            {
                return (q.ObjectType == EnumQueryObjectType.ReviewComment) ||
                        (q.ObjectType == EnumQueryObjectType.ChangeReviewComment);
            }

            /// <summary>
            /// Only predicates on "line" are changed; other predicates keep their field name and
            /// value. The operator stays the same, so "line &gt; 10" becomes "Location &gt; 9".
            /// </summary>
            internal static void TranslateLineToLocationFilterIfNeeded(
                Query q, string stringQuery)
            {
                // If no conditions in the find query, we have nothing more
                // to do here.
                if (q.Conditions == null)
                    return;

                foreach (Predicate p in q.Conditions.GetPredicates())
                {
                    if (!StringComparer.InvariantCultureIgnoreCase.Equals(p.FieldName, LINE_FIELD))
                        continue;

                    // CheckCommentLine validates the user value before the cast below. The cast
                    // needs QueryValue to hold a boxed long, and any other type would throw
                    // InvalidCastException.
                    AttributeChecker.CheckCommentLine(p, p.Object1, stringQuery);

                    long lineOneBased = ((long)p.Object1.QueryValue);
                    p.Object1 = new PredicateValue((lineOneBased - 1).ToString());

                    // Renaming after the value rewrite means GetAttributeType later looks up
                    // "Location" and types the predicate as CommentLocationSpec.
                    p.FieldName = LOCATION_FIELD;
                }
            }
        }

        /// <summary>
        /// Turns a query on the "mergerequest" name into a review query restricted to merge
        /// requests. It does so by ANDing hidden conditions onto whatever the user wrote.
        /// </summary>
        static class FindMergeRequestFilter
        {
            /// <summary>
            /// The object type is checked first because "review" and "mergerequest" resolve to the
            /// same Review type. Only the typed name, compared ignoring case, selects the filter.
            /// </summary>
            internal static bool IsFindMergeRequestQuery(Query q)
            {
                if (q.ObjectType != EnumQueryObjectType.Review)
                    return false;

                return (StringComparer.InvariantCultureIgnoreCase.Equals(
                    q.ObjectName, "mergerequest") ||
                    StringComparer.InvariantCultureIgnoreCase.Equals(
                        q.ObjectName, "mergerequests"));
            }

            /// <summary>
            /// The filter condition is new on each call and is attached at the top level, so it
            /// always narrows the user's result set.
            /// </summary>
            internal static void InjectMergeRequestFilter(Query q)
            {
                Condition condition = BuildMergeRequestFilter();
                AddTopLevelCondition(q, condition);
            }

            /// <summary>
            /// A Condition keeps its Operators list one shorter than its Conditions list, with one
            /// joining operator between each pair. Three predicates therefore need exactly two
            /// "AND" entries.
            /// </summary>
            static Condition BuildMergeRequestFilter()
            {
                // (mergerequeststatus!=none and
                // destination!=-1 and
                // targettype=branch)

                Condition result = new Condition();

                // The value compared against is the localized text for "none", so status values
                // are matched as display strings. The trailing null is the absent second operand.
                Predicate predicateStatus = new Predicate(
                    "MergeRequestStatus", "!=",
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusNone),
                    null);
                result.Conditions.Add(predicateStatus);
                result.Operators.Add("AND");

                // The -1 is passed as a long so the value keeps the same numeric type as other
                // integer predicate values.
                Predicate predicateDestination = new Predicate(
                    "Destination", "!=", (long)-1, null);
                result.Conditions.Add(predicateDestination);
                result.Operators.Add("AND");

                Predicate predicateTargetType = new Predicate(
                    "TargetType", "=", "Branch", null);
                result.Conditions.Add(predicateTargetType);

                return result;
            }

            /// <summary>
            /// Joins the filter to the existing conditions without changing their grouping. The
            /// filter becomes the whole condition when there is none.
            /// </summary>
            static void AddTopLevelCondition(
                Query q, Condition conditionToAdd)
            {
                if (q.Conditions == null)
                {
                    q.Conditions = conditionToAdd;
                    return;
                }

                // Wrapping keeps an OR inside the user's expression grouped. For example, "a or b"
                // becomes (a or b) AND (filter), not a or (b and filter).
                Condition result = new Condition();
                result.Conditions.Add(q.Conditions);
                result.Conditions.Add(conditionToAdd);
                // Two children need exactly one operator between them.
                result.Operators.Add("AND");

                q.Conditions = result;
            }
        }
    }
}
