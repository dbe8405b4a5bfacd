/*
 * Resolves the columns that all repository objects share: ids, repository name and server, and
 * owner. It sits between ObjectFormatter, which copies the objects and allocates a grid of rows by
 * fields of strings, and the typed formatters, which call this Resolve first and then fill their
 * own columns. The repository columns come from the single RepositoryInfo passed in, so every row
 * of one formatter shows the same repository.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ObjectInRepFormatter : ObjectFormatter
    {
        public ObjectInRepFormatter(
            RepositoryInfo repInfo, IList result, string[] fields, string dateFormat)
            : base(result, fields)
        {
            // The date format is only stored here; RepObjectFormatter's DateResolver uses it.
            mDateFormat = dateFormat;
            mRepInfo = repInfo;
        }

        public override string[][] Resolve()
        {
            // Fields not named here are skipped and stay null in the grid, so that subclasses can
            // fill them after calling this method.
            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "id":
                        ResolveAllFieldInstances(i, IdResolver);
                        break;
                    case "repid":
                        ResolveAllFieldInstances(i, RepIdResolver);
                        break;
                    // "repname" and "repository" are aliases that both give the repository name.
                    case "repname":
                    case "repository":
                        ResolveAllFieldInstances(i, RepNameResolver);
                        break;
                    case "repserver":
                        ResolveAllFieldInstances(i, RepServerResolver);
                        break;
                    case "owner":
                        // The owner names of all objects are fetched in one batch before the
                        // per-row lookups, which can then be served from that cache.
                        CacheOwnerNames(mObjects);
                        ResolveAllFieldInstances(i, OwnerResolver);
                        break;
                }
            }

            return mSolvedFields;
        }

        protected virtual string IdResolver(object obj)
        {
            return ((ObjectInRepInfo)obj).Id.ToString();
        }

        protected virtual string RepIdResolver(object obj)
        {
            return ((ObjectInRepInfo)obj).RepId.ToString();
        }

        /// <summary>
        /// Ignores the object and returns the formatter's repository name for every row.
        /// </summary>
        protected string RepNameResolver(object obj)
        {
            return mRepInfo.Name;
        }

        protected string RepServerResolver(object obj)
        {
            return Codice.Client.Common.ResolveServer.ToDisplayString(mRepInfo.Server);
        }

        protected virtual string OwnerResolver(object obj)
        {
            return GetOwnerName(GetOwner(obj));
        }
        
        /// <summary>
        /// Objects that are not ObjectInRepInfo give a null owner, which GetOwnerName turns into an
        /// empty string.
        /// </summary>
        protected virtual SEID GetOwner(object obj)
        {
            var objInRepInfo = obj as ObjectInRepInfo;

            if (objInRepInfo == null)
                return null;

            return objInRepInfo.Owner;
        }
        
        protected void CacheOwnerNames(IEnumerable objects)
        {
            // Null owners are passed along with the rest, so the list has one entry per object, in
            // object order.
            List<SEID> owners = new List<SEID>();
            foreach (object theObject in objects)
                owners.Add(GetOwner(theObject));

            Codice.Client.Common.UserInfo.Get().CacheNamesFromSeidsOnServer(
                mRepInfo.Server, owners);
        }

        protected string GetOwnerName(SEID owner)
        {
            // A null owner gives an empty string without contacting the server.
            if (owner == null)
                return string.Empty;

            try
            {
                return Codice.Client.Common.UserInfo.Get().
                    GetNameFromSeidOnServer(mRepInfo.Server, owner);
            }
            catch
            {
                // In case the server is not available (while in workspace mode)
                return owner.Data;
            }
        }

        protected string mDateFormat;
        protected RepositoryInfo mRepInfo;
    }
}
