/*
 * Turns changeset query results into string rows. The base formatters fill the shared columns,
 * such as id, owner, date and comment, and this pass adds the changeset columns by field name.
 * Most resolvers cast to ChangesetInfo. "branch" casts to ChangesetExtendedInfo, so when that
 * field is requested the list must hold that type, or the cast throws InvalidCastException.
 */
using System.Collections;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangesetFormatter : RepObjectFormatter
    {
        public ChangesetFormatter(
            RepositoryInfo repInfo,
            IList result,
            string[] fields,
            string dateFormat)
            : base(repInfo, result, fields, dateFormat)
        {
        }

        public override string[][] Resolve()
        {
            // The base columns come first. A field name handled here writes into the same column
            // and overwrites whatever the base pass left there.
            base.Resolve();

            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "changesetid":
                        ResolveAllFieldInstances(i, ChangesetIdResolver);
                        break;
                    case "branch":
                        ResolveAllFieldInstances(i, BranchResolver);
                        break;
                    case "parent":
                        ResolveAllFieldInstances(i, ParentIdResolver);
                        break;
                    case "rootrev":
                        ResolveAllFieldInstances(i, RootRevisionIdResolver);
                        break;
                }
            }

            return mSolvedFields;
        }

        /// <summary>
        /// Static and internal, so other code in the assembly can turn a ChangesetInfo into its id
        /// text without building a formatter.
        /// </summary>
        internal static string ChangesetIdResolver(object obj)
        {
            var changeset = (ChangesetInfo)obj;
            return changeset.ChangesetId.ToString();
        }

        string BranchResolver(object obj)
        {
            var changeset = (ChangesetExtendedInfo)obj;
            return changeset.BranchName;
        }

        /// <summary>
        /// The parent id is printed as stored, with no lookup or formatting.
        /// </summary>
        string ParentIdResolver(object obj)
        {
            var changeset = (ChangesetInfo)obj;
            return changeset.ParentId.ToString();
        }

        static string RootRevisionIdResolver(object obj)
        {
            var changeset = (ChangesetInfo)obj;
            return changeset.RootRevId.ToString();
        }

    }
}
