/*
 * Turns marker query results into string rows. It fills the shared columns through the base
 * formatters, then the marker columns by field name. "name" and "changeset" work on MarkerInfo.
 * "branch" and "branchid" cast to MarkerExtendedInfo, so the list must hold that type when either
 * is requested.
 */
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class MarkerFormatter : RepObjectFormatter
    {
        public MarkerFormatter(
            RepositoryInfo repInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            // The base pass runs first; the cases below write into the same rows.
            base.Resolve();

            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "name":
                        ResolveAllFieldInstances(i, NameResolver);
                        break;
                    case "changeset":
                        ResolveAllFieldInstances(i, ChangesetResolver);
                        break;
                    case "branch":
                        ResolveAllFieldInstances(i, BranchResolver);
                        break;
                    case "branchid":
                        ResolveAllFieldInstances(i, BranchIdResolver);
                        break;
                }
            }

            return mSolvedFields;
        }

        string NameResolver(object obj)
        {
            MarkerInfo marker = (MarkerInfo)obj;
            return marker.Name;
        }

        string ChangesetResolver(object obj)
        {
            MarkerInfo marker = (MarkerInfo)obj;
            // Only the changeset number held by the marker is printed.
            return marker.Changeset.ToString();
        }

        string BranchResolver(object obj)
        {
            // Reads the branch name stored on the extended marker without any server lookup. A
            // plain MarkerInfo fails this cast.
            MarkerExtendedInfo marker = (MarkerExtendedInfo)obj;
            return marker.BranchName;
        }

        string BranchIdResolver(object obj)
        {
            MarkerExtendedInfo marker = (MarkerExtendedInfo)obj;
            return marker.BranchId.ToString();
        }
    }
}
