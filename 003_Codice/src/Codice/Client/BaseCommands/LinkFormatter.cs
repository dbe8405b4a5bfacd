/*
 * Formats link realizations, each tying a source object to a destination object, into text rows.
 * For every field, Resolve sets two flags from the field's prefix (src or dst) before dispatching
 * it. The overridden ResolveAllFieldInstances reads those flags through GetObjectToResolve to
 * choose which side of each link the shared resolver receives. A missing side produces a null cell
 * instead of a resolver call. The flags are state shared between Resolve and the helpers, so they
 * must be set again before each column is resolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class LinkFormatter : RepObjectFormatter
    {
        public LinkFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            base.Resolve();
            for (int i = 0; i < mFields.Length; i++)
            {
                // This must run before the switch, because it decides which side of the link the
                // resolvers below read. For example, "dstdate" makes DateResolver see
                // DestinationObject.
                SetSourceOrDestination(mFields[i]);
                switch (mFields[i])
                {
                    // The explicit base call goes to the base class version rather than the
                    // override below, so the link name is read without the src/dst side selection.
                    case "type":
                        base.ResolveAllFieldInstances(i, NameResolver);
                        break;
                    case "srcid":
                    case "dstid":
                        ResolveAllFieldInstances(i, IdResolver);
                        break;
                    case "srcdate":
                    case "dstdate":
                        ResolveAllFieldInstances(i, DateResolver);
                        break;
                    case "srccomment":
                    case "dstcomment":
                        ResolveAllFieldInstances(i, CommentResolver);
                        break;
                    case "srcowner":
                    case "dstowner":
                        CacheOwnerNames(GetObjectsToResolve());
                        ResolveAllFieldInstances(i, OwnerResolver);
                        break;
                    case "srcrepid":
                    case "dstrepid":
                        ResolveAllFieldInstances(i, RepIdResolver);
                        break;
                    case "srcrepname":
                    case "dstrepname":
                        ResolveAllFieldInstances(i, RepNameResolver);
                        break;
                    case "srcrepserver":
                    case "dstrepserver":
                        ResolveAllFieldInstances(i, RepServerResolver);
                        break;
                    default:
                        break;
                }
            }
            return mSolvedFields;
        }

        private string NameResolver(Object obj)
        {
            LinkRealizationInfo info = (LinkRealizationInfo)obj;
            return info.LinkName;
        }

        /// <summary>
        /// Row i of mSolvedFields always maps to mObjects[i]. The null check keeps the resolvers
        /// from having to handle links with a missing end.
        /// </summary>
        protected override void ResolveAllFieldInstances(int fieldIndex, FieldResolver resolver)
        {
            for (int i = 0; i < mObjects.Length; i++)
            {
                Object obj = GetObjectToResolve((LinkRealizationInfo)mObjects[i]);
                if (obj == null)
                {
                    mSolvedFields[i][fieldIndex] = null;
                    continue;
                }

                mSolvedFields[i][fieldIndex] = resolver(obj);
            }
        }

        /// <summary>
        /// Source wins if both flags are set. When neither is set the link itself is returned,
        /// which is how fields without a prefix resolve against the link entry.
        /// </summary>
        protected virtual Object GetObjectToResolve(LinkRealizationInfo link)
        {
            if (mbSource)
            {
                return link.SourceObject;
            }

            if (mbDestination)
            {
                return link.DestinationObject;
            }

            return link;
        }

        protected void SetSourceOrDestination(string fieldname)
        {
            mbSource = fieldname.StartsWith("src");
            mbDestination = fieldname.StartsWith("dst");
        }

        protected List<Object> GetObjectsToResolve()
        {
            List<Object> objs = new List<Object>();
            foreach (LinkRealizationInfo info in mObjects)
                objs.Add(GetObjectToResolve(info));
            return objs;
        }

        protected bool mbSource;
        protected bool mbDestination;
    }
}
