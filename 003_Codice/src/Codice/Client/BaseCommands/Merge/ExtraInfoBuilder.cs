/*
 * Builds the localized text blocks that describe merge contributors. One is a recursive-merge line
 * naming the source revision, the destination revision and a virtual changeset id. The other is a
 * block with a header, a tab-indented contributor line and a tab-indented comments line. Both
 * results end with an empty line, so blocks joined one after another stay visually separated.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Merge
{
    internal class ExtraInfoBuilder
    {
        /// <summary>
        /// Source spec, destination spec and virtual changeset id fill the localized format's
        /// placeholders 0, 1 and 2 in that order.
        /// </summary>
        internal static string BuildRecursiveMergeInfo(
            SymbolicContributorInfo srcSymbolicInfo,
            SymbolicContributorInfo dstSymbolicInfo,
            long virtualChangesetId)
        {
            return string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeExtraInfoRecursiveMergeLine),
                srcSymbolicInfo.GetRevisionChangesetSpec(),
                dstSymbolicInfo.GetRevisionChangesetSpec(),
                virtualChangesetId) + Environment.NewLine + Environment.NewLine;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BuildExtraInfo(
            string header,
            SymbolicContributorInfo info)
        {
            StringBuilder result = new StringBuilder();

            result.Append(header);
            result.Append(Environment.NewLine);

            result.Append("\t");

            // A null or empty branch leaves its placeholder empty instead of printing a lone '@';
            // a branch value X is shown as @X.
            string branch = string.Empty;

            if (!String.IsNullOrEmpty(info.Branch))
            {
                branch = "@" + info.Branch;
            }

            // The arguments fill placeholders 0 to 4 in this order: path, revision/changeset spec,
            // the '@'-prefixed branch, owner and timestamp text.
            result.AppendFormat(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeExtraInfoContributorLine),
                info.Path,
                info.GetRevisionChangesetSpec(),
                branch,
                info.Owner,
                info.TimeStamp.ToString());
            result.Append(Environment.NewLine);

            result.Append("\t");

            result.AppendFormat(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeExtraInfoCommentsLine),
                info.Comment);
            result.Append(Environment.NewLine);
            result.Append(Environment.NewLine);

            return result.ToString();
        }
    }
}
