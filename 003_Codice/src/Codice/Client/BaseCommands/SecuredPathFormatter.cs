/*
 * Formats secured path entries into text columns for output. Resolve lets the base formatter run
 * first, then replaces the path, tag and branches columns through instance resolvers, each reading
 * one ExtendedSecuredPathInfo. When the tag is empty or an entry has no branch ids, fixed
 * placeholder text is shown instead.
 */
using System;
using System.Collections;
using System.Text;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class SecuredPathFormatter : RepObjectFormatter
    {
        /// <summary>
        /// These are the placeholders shown when a secured path has no branch ids or no tag.
        /// </summary>
        const String ALL_BRANCHES = "ALL BRANCHES";
        const String NO_TAG       = "NO TAG SPECIFIED";

        public SecuredPathFormatter(
            RepositoryInfo repInfo,
            IList result,
            string[] fields,
            string dateFormat
            ) : base(repInfo, result, fields, dateFormat)
        {
        }

        public override String[][] Resolve()
        {
            base.Resolve();

            for (int i = 0; i < mFields.Length; i++)
            {
                switch (mFields[i])
                {
                    case "path":
                        ResolveAllFieldInstances(
                            i,
                            new FieldResolver(SecuredPathResolver)
                        );
                        break;

                    case "tag":
                        ResolveAllFieldInstances(
                            i,
                            new FieldResolver(SecuredPathTagResolver)
                        );
                        break;

                    case "branches":
                        ResolveAllFieldInstances(
                            i,
                            new FieldResolver(BranchIdResolver)
                        );
                        break;
                }
            }

            return mSolvedFields;
        }

        String SecuredPathResolver(object obj)
        {
            ExtendedSecuredPathInfo aSecuredInfo = obj as ExtendedSecuredPathInfo;
            if (aSecuredInfo == null)
                return String.Empty;

            return aSecuredInfo.Path;
        }

        String SecuredPathTagResolver(object obj)
        {
            ExtendedSecuredPathInfo aSecuredInfo = obj as ExtendedSecuredPathInfo;

            // A null or empty Tag prints NO_TAG rather than a blank cell.
            if (String.IsNullOrEmpty(aSecuredInfo.Tag))
                return NO_TAG;

            return aSecuredInfo.Tag;
        }

        String BranchIdResolver(object obj)
        {
            ExtendedSecuredPathInfo aSecuredInfo = obj as ExtendedSecuredPathInfo;
            if (aSecuredInfo == null)
                return String.Empty;

            // A null or empty BrIds array is shown as ALL_BRANCHES, and BrNames is not read.
            if (aSecuredInfo.BrIds == null || aSecuredInfo.BrIds.Length == 0)
                return ALL_BRANCHES;

            // Each name is followed by a comma, and the last comma is then removed: for names main
            // and dev the builder holds "main,dev," and the method returns "main,dev".
            StringBuilder sb = new StringBuilder();
            foreach (string strBranch in aSecuredInfo.BrNames)
            {
                sb.Append(strBranch);
                sb.Append(",");
            }

            sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }
    }
}
