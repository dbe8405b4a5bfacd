/*
 * Turns branch query results into rows of strings. The base formatters fill the shared columns
 * first, then this pass fills the branch columns by field name. Every object is cast to
 * BranchInfo, and each column is filled for all rows through a resolver delegate.
 */
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
	public class BranchFormatter : RepObjectFormatter
	{
        public BranchFormatter(
            RepositoryInfo repInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
		{
		}

		public override string[][] Resolve()
		{
            // The base columns must be filled before the cases below, which write into the same
            // rows. "guid" is resolved in the base pass and again here with the same resolver, so
            // it gives the same value.
            base.Resolve();

			for (int i=0; i<mFields.Length; i++) 
			{
				switch(mFields[i])
				{
					case "name":
                        ResolveAllFieldInstances(i, NameResolver);
						break;
					case "type": 
                        ResolveAllFieldInstances(i, TypeResolverSm);
						break;
					case "parent":
                        ResolveAllFieldInstances(i, ParentNameResolver);
						break;
                    case "changeset":
                        ResolveAllFieldInstances(i, ChangesetResolver);
                        break;
                    case "guid":
                        ResolveAllFieldInstances(i, GuidResolver);
                        break;
				}
			}

			return mSolvedFields;
		}

	    string ChangesetResolver(object obj)
	    {
            var branch = (BranchInfo)obj;
            return branch.Changeset.ToString();
	    }

	    string NameResolver(object obj)
		{
			var branch = (BranchInfo)obj;
			return branch.Name;
		}

		string TypeResolverSm(object obj)
		{
			// The value is the constant "T" and does not depend on the object.
			return "T";
		}

        string ParentNameResolver(object obj)
		{
            string parentName = string.Empty;
            var branch = (BranchInfo)obj;

            // A ParentBranch of -1 means there is no parent and gives an empty string. Otherwise
            // the parent name is cut from the branch's own name rather than looked up:
            // "/main/task1" gives "/main".
            if (branch.ParentBranch != -1)
            {
                int index = branch.Name.LastIndexOf("/");
                parentName = branch.Name.Substring(0, index);
            }

			return parentName;
		}
	}
}
