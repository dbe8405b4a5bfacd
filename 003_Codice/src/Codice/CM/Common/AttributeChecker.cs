/*
 * Validates and normalizes the values of find-query predicates before the query runs.
 * CheckAttribute handles values that can be checked or converted on their own, such as integers,
 * GUIDs, dates, booleans and enumerated names. ResolveAtributteForRepository turns branch,
 * revision, item, link, attribute, object and user references into ids through the injected spec
 * generator, spec resolver and user resolver. Both dispatch on the predicate's FieldType, read
 * PredicateValue.QueryValue and, where a conversion is needed, write the result into
 * PredicateValue.SolvedValue; a few cases also rewrite the predicate's FieldType. A value of the
 * wrong type or with an unknown spelling raises CmException carrying the value, the field name and
 * the whole query text.
 */
using System;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Common;

using StatusType = Codice.CM.Common.CodeReviewStatus;

namespace Codice.CM.Common
{
    using Client = Codice.Client;

    /// <summary>
    /// Holds no state of its own; the repository-bound resolution methods reach spec parsing,
    /// object lookup and user lookup only through the three nested interfaces declared at the
    /// bottom, which callers pass in on each call.
    /// </summary>
    public static class AttributeChecker
    {
        /// <summary>
        /// Checks that a predicate value has the appropiate type given
        /// the predicate's field name
        /// </summary>
        /// <param name="pred">the predicate</param>
        /// <param name="val">the value associated with the predicate</param>
        /// <param name="stringQuery">the query</param>
        public static void CheckAttribute(
            Predicate pred,
            PredicateValue val,
            string stringQuery,
            string customDateFormat,
            IUnityOrgResolver unityOrgResolver)
        {
            // There is no default branch, so a field type missing from every case passes through
            // with QueryValue unchecked and SolvedValue left as it was.
            switch (pred.FieldType)
            {
                // These cases only confirm that the parser produced a long; CheckLong does not
                // write SolvedValue.
                case EnumQueryAttributeType.Id:
                case EnumQueryAttributeType.ObjReplicationSourceId:
                case EnumQueryAttributeType.ObjReplicationLogId:
                case EnumQueryAttributeType.RevisionSize:
                case EnumQueryAttributeType.RevisionChangeset:
                case EnumQueryAttributeType.RevisionItemId:
                case EnumQueryAttributeType.MarkerChangeset:
                case EnumQueryAttributeType.MergeSrcChangeset:
                case EnumQueryAttributeType.MergeDstChangeset:
                case EnumQueryAttributeType.ChangesetId:
                case EnumQueryAttributeType.MoveSrcChangeset:
                case EnumQueryAttributeType.MoveDstChangeset:
                case EnumQueryAttributeType.SourceId:
                case EnumQueryAttributeType.ReplicationLogId:
                case EnumQueryAttributeType.RevisionShelve:
                    CheckLong(pred.FieldName, val, stringQuery);
                    break;
                // The GUID case is the only one here that both checks the text and stores a
                // converted Guid in SolvedValue.
                case EnumQueryAttributeType.RevisionWokspaceCheckoutId:
                    CheckGuid(pred.FieldName, val, stringQuery);
                    break;
                // Plain text fields are only type-checked, and any string, including an empty one,
                // is accepted.
                case EnumQueryAttributeType.Comment:
                case EnumQueryAttributeType.AttributeValueCommon:
                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                case EnumQueryAttributeType.MarkerName:
                case EnumQueryAttributeType.BranchName:
                case EnumQueryAttributeType.AttributeEntityName:
                case EnumQueryAttributeType.AttributeEntityValue:
                case EnumQueryAttributeType.AttributeValue:
                case EnumQueryAttributeType.LinkEntityName:
                case EnumQueryAttributeType.UserCode:
                case EnumQueryAttributeType.SourceRepository:
                    CheckString(pred.FieldName, val, stringQuery);
                    break;
                // Dates may be a named date constant or literal text, parsed with customDateFormat
                // when one is given; the result is stored in UTC.
                case EnumQueryAttributeType.Date:
                case EnumQueryAttributeType.ObjReplicationSourceDate:
                case EnumQueryAttributeType.BranchChangesets:
                case EnumQueryAttributeType.ReplicationLogDate:
                case EnumQueryAttributeType.ReviewModifiedDate:
                case EnumQueryAttributeType.CommentModifiedDate:
                    CheckDate(pred.FieldName, val, stringQuery, customDateFormat);
                    break;
                // Boolean fields accept several spellings and are normalized to the one-letter
                // strings "T" or "F".
                case EnumQueryAttributeType.RevisionReturnParent:
                case EnumQueryAttributeType.RevisionArchived:
                case EnumQueryAttributeType.UserGroup:
                case EnumQueryAttributeType.UserActive:
                case EnumQueryAttributeType.ChangesetOnlyWithRevisions:
                case EnumQueryAttributeType.ChangesetReturnParent:
                case EnumQueryAttributeType.ReplicationLogPackage:
                case EnumQueryAttributeType.BranchHidden:
                case EnumQueryAttributeType.ChangesetIgnoreHidden:
                    CheckBoolean(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.RevisionType:
                    CheckAndResolveRevisionType(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ReviewTargetType:
                    CheckAndResolveReviewTargetType(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ReviewStatus:
                    CheckAndResolveReviewStatus(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ReviewMergeRequestStatus:
                    CheckAndResolveMergeRequestStatus(pred.FieldName, val, stringQuery);
                    break;
                // With "=", the predicate is retargeted at ChangesetId and the value negated, so
                // shelve 7 becomes changeset id -7. With any other operator, the value is only
                // checked as a long and the field type stays ShelveId.
                case EnumQueryAttributeType.ShelveId:
                    if (pred.Operator == "=") {
                        pred.FieldType = EnumQueryAttributeType.ChangesetId;
                        CheckAndResolveShelveId(pred.FieldName, val, stringQuery);
                    } else {
                        CheckLong(pred.FieldName, val, stringQuery);
                    }
                    break;
                case EnumQueryAttributeType.CommentType:
                    CheckAndResolveReviewCommentType(pred.FieldName, val, stringQuery);
                    break;
                // Both server fields go through the same resolver call, which needs
                // unityOrgResolver to interpret the user's text.
                case EnumQueryAttributeType.ObjReplicationSourceServer:
                case EnumQueryAttributeType.SourceServer:
                    CheckAndResolveServer(pred.FieldName, val, stringQuery, unityOrgResolver);
                    break;
            }
        }

        /// <summary>
        /// Resolves the predicate specs to items ids
        /// </summary>
        /// <param name="pred">the predicate</param>
        /// <param name="val">the predicate value</param>
        /// <param name="stringQuery">the query</param>
        public static void ResolveAtributteForRepository(
            Predicate pred, 
            PredicateValue val, 
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver,
            ISeidResolver seidNameResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            // Every reference case first lets CheckAndResolveObject accept a number as an already
            // known id. Only string values are parsed as specs and looked up through specGen and
            // specResolver.
            switch (pred.FieldType)
            {
                //branch spec
                case EnumQueryAttributeType.RevisionBranch:
                // All of these take a branch spec; a branch that cannot be found is turned into a
                // value that matches nothing, rather than raising an error.
                case EnumQueryAttributeType.MarkerBranch:
                case EnumQueryAttributeType.BranchParent:
                case EnumQueryAttributeType.MergeSrcBranch:
                case EnumQueryAttributeType.MergeDstBranch:
                case EnumQueryAttributeType.ChangesetBranch:
                case EnumQueryAttributeType.MoveSrcBranch:
                case EnumQueryAttributeType.MoveDstBranch:
                case EnumQueryAttributeType.ReplicationLogBranch:
                case EnumQueryAttributeType.ReviewMergeDestinationBranch:
                    CheckAndResolveBranch(
                        pred.FieldName, val, 
                        stringQuery, specGen, specResolver, unityOrgResolver);
                    break;
                //revision spec
                case EnumQueryAttributeType.RevisionParent:
                // Revision-valued fields share the revision resolution path, which maps a missing
                // revision the same way as a missing branch.
                case EnumQueryAttributeType.MergeSrcRev:
                case EnumQueryAttributeType.MergeDstRev:
                case EnumQueryAttributeType.MoveSrcDirRev:
                case EnumQueryAttributeType.MoveDstDirRev:
                    CheckAndResolveRevision(
                        pred.FieldName, val, stringQuery, specGen, specResolver, unityOrgResolver);
                    break;
                //item spec
                case EnumQueryAttributeType.RevisionItem:
                    CheckAndResolveItem(
                        pred.FieldName, val, stringQuery, specGen, specResolver, unityOrgResolver);
                    break;
                //link spec
                case EnumQueryAttributeType.LinkType:
                    CheckAndResolveLink(
                        pred.FieldName, val, stringQuery, specGen, specResolver, unityOrgResolver);
                    break;
                // The attribute type and the common attribute type both resolve through attribute
                // specs.
                case EnumQueryAttributeType.AttributeType:
                case EnumQueryAttributeType.AttributeTypeCommon:
                    CheckAndResolveAttribute(
                        pred.FieldName, val, stringQuery, specGen, specResolver, unityOrgResolver);
                    break;
                // These fields accept any repository object spec, and the parsed spec must be a
                // RepObjectSpec.
                case EnumQueryAttributeType.AttributeEntitySource:
                case EnumQueryAttributeType.AttributeSrcObj:
                case EnumQueryAttributeType.LinkEntitySource:
                case EnumQueryAttributeType.LinkEntityDestination:
                case EnumQueryAttributeType.LinkSrcObj:
                case EnumQueryAttributeType.LinkDstObj:
                    CheckAndResolveObjectSpec(
                        pred.FieldName, val, stringQuery, specGen, specResolver, unityOrgResolver);
                    break;
                // A review target accepts only branch or changeset specs, and a target that does
                // not exist raises an error.
                case EnumQueryAttributeType.ReviewTarget:
                    CheckAndResolveReviewTargetObjectSpec(
                        pred.FieldName, val, stringQuery, specGen, specResolver, unityOrgResolver);
                    break;
                //user name
                case EnumQueryAttributeType.Owner:
                // Owner-like fields accept a user name or the word "ME" for the current user, and
                // they store the user's SEID data.
                case EnumQueryAttributeType.ReplicationLogOwner:
                case EnumQueryAttributeType.ReviewAssignee:
                    CheckAndResolveOwner(pred.FieldName, val, stringQuery, seidNameResolver);
                    break;
                //user code
                case EnumQueryAttributeType.UserName:
                    {
                        // The field type is switched to UserCode before resolution, so the
                        // predicate is afterwards treated as a filter on the resolved SEID data
                        // rather than on a name.
                        pred.FieldType = EnumQueryAttributeType.UserCode;
                        CheckAndResolveOwner(pred.FieldName, val, stringQuery, seidNameResolver);
                        break;
                    }
            }
        }
        
        /// <summary>
        /// Validates the value of a comment-line predicate: only equality or inequality against a
        /// positive integer is allowed, and the value is left in QueryValue without setting
        /// SolvedValue.
        /// </summary>
        public static void CheckCommentLine(Predicate pred, PredicateValue val, string stringQuery)
        {
            // The between form is tested first so it is reported by name, before the general
            // operator test below rejects anything other than "=" or "!=".
            if(pred.isBetween())
              throw new Client.Common.CmClientException(
                "COMMENT_LINE_OPERATOR_NOT_SUPPORTED", "between");
            
            if(pred.Operator != "=" && pred.Operator != "!=")
                throw new Client.Common.CmClientException(
                  "COMMENT_LINE_OPERATOR_NOT_SUPPORTED", pred.Operator);

              // CheckLong guarantees that QueryValue is a boxed long, which the unboxing cast on
              // the next test relies on.
              CheckLong(pred.FieldName, val, stringQuery);
              
              // A value of 1 passes; a value of 0 or -3 throws COMMENT_LINE_MUST_BE_POSITIVE with
              // the value.
              if((long)val.QueryValue < 1)
                throw new Client.Common.CmClientException(
                  "COMMENT_LINE_MUST_BE_POSITIVE", val.QueryValue);
        }
        
        /// <summary>
        /// Checks if a value is a long
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the attribute</param>
        static void CheckLong(string name, PredicateValue val, string stringQuery)
        {
            // The "is long" test matches only a boxed long, so a boxed int or a numeric string
            // fails with the "integer" hint.
            if (!(val.QueryValue is long))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue,
                    name,
                    stringQuery, "integer");
            }
        }

        /// <summary>
        /// Checks if the value is a string
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckString(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string");
            }
        }

        /// <summary>
        /// Checks if the value is a guid
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckGuid(string name, PredicateValue val, string stringQuery)
        {
            // The type test comes first so that the cast inside the try cannot fail; only the GUID
            // text itself can be rejected there.
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "guid");
            }
            
            try 
            {
              // The Guid constructor parses the standard textual layouts, and every exception from
              // it is mapped to the same wrong-type error.
              val.SolvedValue = new Guid((string)val.QueryValue);
            } 
            catch(Exception) 
            {
              throw new CmException("FIND_ATTR_TYPE_WRONG",
				            val.QueryValue, name, stringQuery, "guid");
            }
            
        }

        /// <summary>
        /// Checks that a date value is text and stores a DateTime in SolvedValue, either from a
        /// named date constant or from parsing the literal.
        /// </summary>
        static void CheckDate(
            string name,
            PredicateValue val,
            string stringQuery,
            string customDateFormat)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "date");
            }

            try
            {
                // Check if the query argument has a constant associated to it.
                // If not treat as normal date.
                if (DateConstants.IsDateConstant((string)val.QueryValue))
                {
                    val.SolvedValue =
                        DateConstants.TranlateDateConstant((string)val.QueryValue);
                }
                else
                {
                    // Without a custom format, DateTime.Parse uses the current culture's
                    // conventions. With a format such as "dd/MM/yyyy", the text must match that
                    // layout exactly and is read with the invariant culture.
                    DateTime theDate = string.IsNullOrEmpty(customDateFormat) ? 
                        DateTime.Parse((string)val.QueryValue) :
                        DateTime.ParseExact(
                            (string)val.QueryValue,
                            customDateFormat,
                            CultureInfo.InvariantCulture);
                    // A parsed value of unspecified kind is treated as local time by
                    // ToUniversalTime, so 10:00 parsed on a machine at UTC+2 is stored as 08:00
                    // UTC.
                    val.SolvedValue = theDate.ToUniversalTime();
                }
            }
            catch (FormatException e)
            {
                // Only FormatException is wrapped here with the original exception as its cause;
                // other exception types propagate unchanged.
                throw new CmException(e, "FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "date");
            }
        }

        /// <summary>
        /// Checks if the value is a boolean one
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckBoolean(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string");
            }

            // Lower-casing with the invariant culture makes "YES", "Yes" and "yes" equivalent,
            // whatever the machine's culture.
            string theValue = ((string)val.QueryValue).ToLowerInvariant();
            if ((theValue == "t") || (theValue == "true") ||
                (theValue == "y") || (theValue == "yes"))
            {
                // The normalized value is the one-letter string "T", not a bool.
                val.SolvedValue = "T";
                return;
            }

            if ((theValue == "f") || (theValue == "false") ||
                (theValue == "n") || (theValue == "no"))
            {
                val.SolvedValue = "F";
                return;
            }

            // Any other spelling, such as "1" or "on", is rejected, and the error lists true and
            // false as the accepted values.
            throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE",
                val.QueryValue, name, stringQuery, "true, false");
        }

        /// <summary>
        /// Reached only from CheckAttribute for an "=" shelve predicate, after the field type has
        /// already been switched to ChangesetId; a QueryValue of 12 leaves SolvedValue at -12.
        /// </summary>
        static void CheckAndResolveShelveId(string name, PredicateValue val, string stringQuery)
        {
            CheckLong(name, val, stringQuery);

            //Minus convert a shelveId in a changesetId
            val.SolvedValue = -(long)val.QueryValue;
        }

        /// <summary>
        /// Checks if the value is a branch spec. If so it solves it
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckAndResolveBranch(
            string name, 
            PredicateValue val, 
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            // A numeric value is taken as the branch id itself and skips spec parsing and lookup.
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string rawValue = (string)val.QueryValue;

            // A null spec means the text could not be parsed as a branch spec, and the raw text is
            // reported in INCORRECTSPEC.
            BranchSpec theSpec = specGen.GenBranchSpec(rawValue, unityOrgResolver);

            if (theSpec == null)
                throw new CmException("INCORRECTSPEC", rawValue);

            // GetObjectId returning -1 is treated as not found; the replacement below keeps an
            // unknown branch from aborting the query.
            long theId = specResolver.GetObjectId(theSpec);

            //send the wrong branch spec to the query, nothing should match
            val.SolvedValue = (theId != -1) ? theId : -2;
        }

        /// <summary>
        /// Checks if the value is a link spec. If so it solves it
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckAndResolveLink(
            string name, 
            PredicateValue val, 
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            // Same flow as branch resolution: a number is kept as the id, and text is parsed as a
            // link spec.
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string rawValue = (string)val.QueryValue;

            LinkEntitySpec theSpec = specGen.GenLinkEntitySpec(rawValue, unityOrgResolver);

            if (theSpec == null)
                throw new CmException("INCORRECTSPEC", rawValue);

            // The id from the resolver is stored as returned, with no remapping of a not-found
            // result.
            val.SolvedValue = specResolver.GetObjectId(theSpec);
        }

        static void CheckAndResolveAttribute(
            string name, 
            PredicateValue val, 
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            // Attribute types follow the same number-or-spec flow, parsing text with
            // GenAttributeSpec.
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string rawValue = (string)val.QueryValue;

            AttributeSpec theSpec = specGen.GenAttributeSpec(rawValue, unityOrgResolver);

            if (theSpec == null)
                throw new CmException("INCORRECTSPEC", rawValue);

            val.SolvedValue = specResolver.GetObjectId(theSpec);
        }

        /// <summary>
        /// Checks if the value is an object spec. If so it solves it
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckAndResolveObjectSpec(
            string name, 
            PredicateValue val, 
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            // Numbers are kept as ids; text goes through the general object spec parser.
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            ObjectSpec theSpec = specGen.GetObjectSpec(
                (string)val.QueryValue, unityOrgResolver);
            // The type test also fails for a null spec, so unparseable text and a spec of a
            // non-repository kind both end in INCORRECTSPEC.
            if (!(theSpec is RepObjectSpec))
                throw new CmException("INCORRECTSPEC", val.QueryValue);

            val.SolvedValue = specResolver.GetObjectId(theSpec);
        }

        /// <summary>
        /// Checks if the value is a review target object spec. If so it solves it
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckAndResolveReviewTargetObjectSpec(
            string name, 
            PredicateValue val, 
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            ObjectSpec theSpec = specGen.GetObjectSpec(
                (string)val.QueryValue, unityOrgResolver);
            // A null spec fails both type tests, so unparseable text gets the same error that
            // lists the two accepted spec forms.
            if (!(theSpec is ChangesetSpec) && !(theSpec is BranchSpec)){
                throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE",
                    val.QueryValue, name, stringQuery, "<branch spec>, <changeset spec>");
            }

            long theId = specResolver.GetObjectId(theSpec);

            //exclude non existance branches and changesets
            if (theId == -1) {
                // Unlike branch and revision resolution, a missing review target stops the query
                // with an error instead of being mapped to a non-matching id.
                throw new CmException("SOT_SPEC_DOES_NOT_EXIST", val.QueryValue);
            }

            // A changeset spec with number 15 stores 15, the changeset number taken from the spec,
            // while a branch spec stores the object id returned by the resolver.
            if (theSpec is ChangesetSpec) {
                val.SolvedValue = ((ChangesetSpec)theSpec).csNumber;
            } else {
                val.SolvedValue = theId;
            }
        }
        
        /// <summary>
        /// Checks if the value is a revision spec. If so it solves it
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckAndResolveRevision(string name, PredicateValue val, string stringQuery, ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            // A numeric value is used directly as the revision id; text is parsed with GenRevSpec
            // and looked up.
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string rawValue = (string)val.QueryValue;

            BaseRevSpec theSpec = specGen.GenRevSpec(rawValue, unityOrgResolver);

            if (theSpec == null)
                throw new CmException("INCORRECTSPEC", rawValue);

            // As with branches, a not-found result of -1 becomes -2 below instead of raising an
            // error.
            long theId = specResolver.GetObjectId(theSpec);

            //send the wrong spec to the query, nothing should match
            val.SolvedValue = (theId != -1) ? theId : -2;
        }

        /// <summary>
        /// Checks if the value is an item spec. If so it solves it
        /// </summary>
        /// <param name="name">the name of the attribute</param>
        /// <param name="val">the value associated with the attribute</param>
        /// <param name="stringQuery">the whole query</param>
        static void CheckAndResolveItem(string name, PredicateValue val, string stringQuery, ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            // Items take a number as the id, or text parsed with GenItemSpec, and store the
            // resolver's id as returned.
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string rawValue = (string)val.QueryValue;

            ItemSpec theSpec = specGen.GenItemSpec(rawValue, unityOrgResolver);

            if (theSpec == null)
                throw new CmException("INCORRECTSPEC", rawValue);
            
            val.SolvedValue = specResolver.GetObjectId(theSpec);
        }

        /// <summary>
        /// Shared first step of every spec resolver. It throws for anything other than a string or
        /// long, returns true after copying a long into SolvedValue, and returns false for a
        /// string, which tells the caller it may cast QueryValue to string and parse it as a spec.
        /// </summary>
        static bool CheckAndResolveObject(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string) && !(val.QueryValue is long))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string or integer");
            }

            if (val.QueryValue is long)
            {
                val.SolvedValue = val.QueryValue;
                return true;
            }
            
            return false;
        }

        static void CheckAndResolveRevisionType(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string");
            }

            // Matching is case-insensitive, so "TXT" resolves to the integer value of enTextFile;
            // only bin, txt and dir are accepted.
            string theValue = ((string)val.QueryValue).ToLowerInvariant();
            switch (theValue)
            {
                case "bin":
                    val.SolvedValue = (int)EnumRevisionType.enBinaryFile;
                    break;

                case "txt":
                    val.SolvedValue = (int)EnumRevisionType.enTextFile;
                    break;

                case "dir":
                    val.SolvedValue = (int)EnumRevisionType.enDirectory;
                    break;

                default:
                    {
                        throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE",
                            val.QueryValue, name, stringQuery, "bin, txt, dir");
                    }
            }
        }

        static void CheckAndResolveOwner(
            string name, 
            PredicateValue val, 
            string stringQuery,
            ISeidResolver seidNameResolver)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string");
            }

            string theName = (string)val.QueryValue;
            // Any casing of "ME" selects the current user. Any other text is looked up as a user
            // name through the injected resolver.
            SEID theSeid = theName.Equals("ME", StringComparison.OrdinalIgnoreCase) ?
                seidNameResolver.GetCurrentUser() :
                seidNameResolver.GetSEIDFromName(theName);

            // A null SEID from either resolver call is reported as NO_SUCH_USER with the name as
            // typed.
            if (theSeid == null)
                throw new CmException("NO_SUCH_USER", theName);

            // The SEID's Data, not the SEID object, becomes the comparison value.
            val.SolvedValue = theSeid.Data;
        }

        static void CheckAndResolveReviewTargetType(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string");
            }

            // Only "branch" and "changeset", in any casing, are accepted; each is stored as the
            // int value of its CodeReviewTargetType member.
            string theValue = ((string)val.QueryValue).ToLowerInvariant();
            switch (theValue)
            {
                case "branch":
                    val.SolvedValue = Convert.ToInt32(CodeReviewTargetType.Branch);
                    break;

                case "changeset":
                    val.SolvedValue = Convert.ToInt32(CodeReviewTargetType.Changeset);
                    break;

                default:
                    {
                        throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE",
                            val.QueryValue, name, stringQuery, "branch, changeset");
                    }
            }
        }

        static void CheckAndResolveReviewStatus(string name, PredicateValue val, string stringQuery)
        {
            // We might receive this as an integer from the instance
            // that has initiated the query over a merge query (replication)
            if (val.QueryValue is int)
                return;

            // Values that are not strings are skipped silently
            if (!(val.QueryValue is string))
                return;

            // Trimming lets " Reviewed " match; the comparison below is case-insensitive for names
            // and exact for numbers.
            string theValue = ((string)val.QueryValue).Trim();

            // The accepted status names come from localized resources, so the words a user can
            // type follow the current language of BaseCommandsLocalization.
            string underReview = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ReviewStatusUnderReview);
            string reviewed = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ReviewStatusReviewed);
            string reworkRequired = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ReviewStatusReworkRequired);

            // Statuses are tested in a fixed order and the first match wins; each may be given by
            // its localized name or by its numeric value as decimal text.
            if (MatchReviewStatus(theValue, underReview, (int)StatusType.UnderReview))
            {
                val.SolvedValue = (int)StatusType.UnderReview;
                return;
            }

            if (MatchReviewStatus(theValue, reviewed, (int)StatusType.Reviewed))
            {
                val.SolvedValue = (int)StatusType.Reviewed;
                return;
            }

            if (MatchReviewStatus(theValue, reworkRequired, (int)StatusType.ReworkRequired))
            {
                val.SolvedValue = (int)StatusType.ReworkRequired;
                return;
            }

            // The error lists the three localized names followed by their numbers, so the user
            // sees both accepted forms.
            throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE", val.QueryValue, name, stringQuery,
                string.Format("{0}, {1}, {2} (or {3}, {4}, {5})",
                    underReview, reviewed, reworkRequired,
                    (int)StatusType.UnderReview,
                    (int)StatusType.Reviewed,
                    (int)StatusType.ReworkRequired));
        }

        static void CheckAndResolveMergeRequestStatus(
            string name, PredicateValue val, string stringQuery)
        {
            // We might receive this as an integer from the instance
            // that has initiated the query over a merge query (replication)
            if (val.QueryValue is int)
                return;

            // Values that are not strings are skipped silently
            if (!(val.QueryValue is string))
                return;

            // Same scheme as review statuses: the trimmed text is matched against the localized
            // name or the decimal number of each merge request status.
            string theValue = ((string)val.QueryValue).Trim();

            string none = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MergeRequestStatusNone);
            string draft = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MergeRequestStatusDraft);
            string closed = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MergeRequestStatusClosed);
            string open = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MergeRequestStatusOpen);
            string merged = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MergeRequestStatusMerged);

            // MatchReviewStatus is reused for merge request statuses; the five statuses are tried
            // in the order none, draft, closed, open, merged.
            if (MatchReviewStatus(theValue, none, (int)MergeRequestStatus.None))
            {
                val.SolvedValue = (int)MergeRequestStatus.None;
                return;
            }

            if (MatchReviewStatus(theValue, draft, (int)MergeRequestStatus.Draft))
            {
                val.SolvedValue = (int)MergeRequestStatus.Draft;
                return;
            }

            if (MatchReviewStatus(theValue, closed, (int)MergeRequestStatus.Closed))
            {
                val.SolvedValue = (int)MergeRequestStatus.Closed;
                return;
            }

            if (MatchReviewStatus(theValue, open, (int)MergeRequestStatus.Open))
            {
                val.SolvedValue = (int)MergeRequestStatus.Open;
                return;
            }

            if (MatchReviewStatus(theValue, merged, (int)MergeRequestStatus.Merged))
            {
                val.SolvedValue = (int)MergeRequestStatus.Merged;
                return;
            }

            // The error message lists all five localized names, then the five numeric values in
            // the same order.
            throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE", val.QueryValue, name, stringQuery,
                string.Format("{0}, {1}, {2}, {3}, {4} (or {5}, {6}, {7}, {8}, {9})",
                    none, draft, closed, open, merged,
                    (int)MergeRequestStatus.None,
                    (int)MergeRequestStatus.Draft,
                    (int)MergeRequestStatus.Closed,
                    (int)MergeRequestStatus.Open,
                    (int)MergeRequestStatus.Merged));
        }

        /// <summary>
        /// Resolves a review comment type name to the int value of its CodeReviewCommentType
        /// member, or throws with the list of valid names.
        /// </summary>
        static void CheckAndResolveReviewCommentType(
            string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string");
            }

            CodeReviewCommentType theCommentType;
            // Parsing ignores case, so any casing of a member name is accepted.
            if (TryParseCodeReviewCommentType((string)val.QueryValue, true, out theCommentType))
            {
                val.SolvedValue = Convert.ToInt32(theCommentType);
            }
            else
            {
                // Builds the list of valid names for the error message: with three members the
                // builder holds "a, b, c, " and Remove drops the final comma and space.
                StringBuilder theAllValuesList = new StringBuilder();
                // The byte loop variable unboxes each enum value as a byte, so this loop relies on
                // the enum's underlying type being byte.
                foreach (byte theByteValue in Enum.GetValues(typeof(CodeReviewCommentType)))
                    theAllValuesList.AppendFormat("{0}, ", (CodeReviewCommentType)theByteValue);
                theAllValuesList.Remove(theAllValuesList.Length-2, 2);

                throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE",
                    val.QueryValue, name, stringQuery, theAllValuesList);
            }
        }

        static void CheckAndResolveServer(
            string name, PredicateValue val, string stringQuery, IUnityOrgResolver unityOrgResolver)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException("FIND_ATTR_TYPE_WRONG",
                    val.QueryValue, name, stringQuery, "string");
            }

            // The text is passed as typed, and whatever FromUserInput returns becomes SolvedValue.
            val.SolvedValue = Client.Common.ResolveServer.FromUserInput(
                (string)val.QueryValue, unityOrgResolver);
        }

        /// <summary>
        /// Wraps Enum.Parse so that any exception becomes a false result. When it fails, the out
        /// value is left at Comment, and callers ignore it in that case.
        /// </summary>
        static bool TryParseCodeReviewCommentType(
            string queryValue, bool ignoreCase, out CodeReviewCommentType type)
        {
            type = CodeReviewCommentType.Comment;
            try
            {
                // Enum.Parse also accepts numeric text and comma-separated member names, so such
                // input is reported as parsed successfully.
                type = (CodeReviewCommentType)Enum.Parse(
                    typeof(CodeReviewCommentType), queryValue, ignoreCase);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the text equals the status number written in decimal, compared
        /// ordinally, or equals the localized name ignoring case. For status number 1, "1" matches
        /// but "01" does not.
        /// </summary>
        static bool MatchReviewStatus(string userStatusString, string statusString, int statusNumber)
        {
            return userStatusString.Equals(statusNumber.ToString()) ||
                   String.Compare(userStatusString, statusString,
                       StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Supplies user identities for owner-like fields; the callers treat a null SEID as an
        /// unknown user.
        /// </summary>
        public interface ISeidResolver
        {
            SEID GetCurrentUser();

            SEID GetSEIDFromName(string userName);
        }

        /// <summary>
        /// Parses user text into typed specs. The Gen methods are expected to return null for text
        /// they cannot parse, which callers report as INCORRECTSPEC, while GetObjectSpec's result
        /// is checked by type.
        /// </summary>
        public interface ISpecGenerator
        {
            Client.Common.BranchSpec GenBranchSpec(string spec, IUnityOrgResolver unityOrgResolver);
            Client.Common.LinkEntitySpec GenLinkEntitySpec(string spec, IUnityOrgResolver unityOrgResolver);
            Client.Common.AttributeSpec GenAttributeSpec(string spec, IUnityOrgResolver unityOrgResolver);
            ObjectSpec GetObjectSpec(string spec, IUnityOrgResolver unityOrgResolver);
            BaseRevSpec GenRevSpec(string spec, IUnityOrgResolver unityOrgResolver);
            Client.Common.ItemSpec GenItemSpec(string spec, IUnityOrgResolver unityOrgResolver);
        }

        /// <summary>
        /// Maps a parsed spec to a repository id; callers treat -1 from GetObjectId as "object not
        /// found".
        /// </summary>
        public interface IObjectSpecResolver
        {
            long GetObjectId(ObjectSpec spec);

            ObjectInfo GetObjectInfoFromSpec(ObjectSpec spec);
        }
    }
}
