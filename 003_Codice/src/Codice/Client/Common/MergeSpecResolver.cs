/*
 * Turns user-typed spec strings into repository object specs for a merge: the merge source, an
 * optional ancestor changeset and the destination branch. Each one builds a SpecGenerator from the
 * repository context it is given. Null or empty input gives null.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class MergeSpecResolver
    {
        public static RepObjectSpec ResolveMergeSourceSpec(
            string spec, RepositorySpec defaultRepSpec, IUnityOrgResolver unityOrgResolver)
        {
            // Source resolution runs in this order: the prefixes "cs:", "lb:" and "sh:", then a
            // "#" that marks a label, and otherwise a branch spec.
            if (string.IsNullOrEmpty(spec))
                return null;

            var specGenerator = new SpecGenerator(defaultRepSpec);

            if (spec.StartsWith("cs:"))
                return specGenerator.GenChangesetSpec(true, spec, unityOrgResolver);

            if (spec.StartsWith("lb:"))
                return specGenerator.GenMarkerSpec(true, spec, unityOrgResolver);

            if (spec.StartsWith("sh:"))
                return specGenerator.GenShelveSpec(true, spec, unityOrgResolver);

            int indexOfHash = spec.IndexOf("#");

            if (indexOfHash == -1)
                return specGenerator.GenBranchSpec(false, spec, unityOrgResolver);

            // Only the text after the first "#" is used, so "abc#L1" resolves the label "L1".
            return specGenerator.GenMarkerSpec(
                true,
                spec.Substring(indexOfHash + 1, spec.Length - indexOfHash - 1),
                unityOrgResolver);
        }

        public static ChangesetSpec GetAncestorSpec(
            string ancestorSpec, RepositoryInfo repInfo, IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(ancestorSpec))
                return null;

            var genSpec = new SpecGenerator(repInfo);

            ChangesetSpec ancestor = genSpec.GenChangesetSpec(false, ancestorSpec, unityOrgResolver);
            // When no changeset spec results, the text goes to ExceptIncorrectSpec, and null is
            // returned if that call returns.
            if (ancestor == null)
                genSpec.ExceptIncorrectSpec(ancestorSpec);

            return ancestor;
        }

        public static BranchSpec GetDestinationSpec(
            string destinationSpec, RepositoryInfo repInfo, IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(destinationSpec))
                return null;

            var genSpec = new SpecGenerator(repInfo);

            BranchSpec dst = genSpec.GenBranchSpec(false, destinationSpec, unityOrgResolver);

            // Unlike the ancestor path, a failed destination always throws here.
            if (dst == null)
                throw new CmClientException("INVALID_MERGE_DST_BR_SPEC");

            return dst;
        }
    }
}
