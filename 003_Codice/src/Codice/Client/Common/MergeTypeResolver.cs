/*
 * Maps a merge type to its localized display name, covering five values, and any other value gets
 * the localized unsupported text.
 */
using System.Runtime.CompilerServices;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class MergeTypeResolver
    {
        /// <summary>
        /// The attribute keeps the JIT from inlining this method into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMergeTypeString(MergeType mergeType)
        {
            switch (mergeType)
            {
                case MergeType.Cherrypicking:
                    return ClientCommonLocalization.GetString(ClientCommonLocalization.Name.CherryPick);

                case MergeType.IntervalCherrypick:
                    return ClientCommonLocalization.GetString(ClientCommonLocalization.Name.IntervalMerge);

                case MergeType.IntervalCherrypickSubtractive:
                    return ClientCommonLocalization.GetString(ClientCommonLocalization.Name.SubtractiveIntervalMerge);

                case MergeType.CherrypickSubtractive:
                    return ClientCommonLocalization.GetString(ClientCommonLocalization.Name.SubtractiveMerge);

                case MergeType.Merge:
                    return ClientCommonLocalization.GetString(ClientCommonLocalization.Name.Merge);
            }

            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.UnsupportedMergeType);
        }
    }
}
