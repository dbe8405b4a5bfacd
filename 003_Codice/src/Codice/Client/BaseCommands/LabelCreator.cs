/*
 * Creates labels through the marker handler of a repository's server.
 * MkLabelInAllXlinkedRepositories walks the writable xlinks, resolves each one's repository and
 * labels its changeset once. It records, per repository, which changesets already got a label, so
 * a second distinct changeset in the same repository receives a numbered name. MkLabel validates
 * the name and changeset before sending the create request.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class LabelCreator
    {
        public static IList MkLabelInAllXlinkedRepositories(
            string labelName, string comment, IList<ClientXlink> xlinks)
        {
            List<MarkerInfo> hierarchicalResult = new List<MarkerInfo>();

            // A null xlink list yields an empty result instead of an error.
            if (xlinks == null)
                return hierarchicalResult;

            Dictionary<RepositoryInfo, IList<long>> labeledCsetsByRep =
                new Dictionary<RepositoryInfo, IList<long>>();

            foreach (ClientXlink xlink in xlinks)
            {
                if (!xlink.Writable)
                    continue;

                // An unresolved writable xlink aborts the whole run with an exception, and labels
                // already created for earlier xlinks in the loop stay in place.
                if (xlink.IsUnresolved)
                    throw new CmClientException("XLINK_CSET_NOT_FOUND", xlink.Name);

                RepositoryInfo repInfo = RepositorySpecResolverProvider.Get()
                    .GetRepInfo(xlink.RepSpec);

                IList<long> repLabeledCsets = GetLabeledCsetsForRep(
                    repInfo, labeledCsetsByRep);

                // Skips an xlink whose changeset is already labeled in this repository, so several
                // xlinks to the same changeset create one label.
                if (!IsXlinkLabelNeeded(xlink, repLabeledCsets))
                    continue;

                string xlinkLabelName = GetXlinkLabelName(
                    labelName, repLabeledCsets);

                hierarchicalResult.Add(MkLabel(
                    repInfo, xlinkLabelName, xlink.ChangesetId, comment));

                // Recording the changeset after the label is created grows the list count, and
                // that count drives the suffix in GetXlinkLabelName.
                repLabeledCsets.Add(xlink.ChangesetId);
            }

            return hierarchicalResult;
        }

        public static MarkerInfo MkLabel(
            RepositoryInfo repInfo, string labelName, long changeset,
            string comment)
        {
            // The name is checked for a length of at most 100 and for label-name rules before
            // anything is created.
            ArgumentsCheck.CheckFieldSize(
                labelName, LocalizedField.GetMkNameField(), 100);

            ArgumentsCheck.CheckLabelName(
                labelName, LocalizedField.GetMkNameField());

            MarkerInfo lbInfo = new MarkerInfo();
            lbInfo.RepId = repInfo.Id;
            lbInfo.Name = labelName;
            lbInfo.Comment = comment;
            lbInfo.Changeset = changeset;

            // A negative changeset is rejected after the MarkerInfo is filled but before any
            // server call.
            if (changeset < 0)
                throw new CmException("INVALID_CSET_TO_LABEL", changeset);

            return CmConnection.Get().GetMarkerHandler(repInfo.Server).
                CreateMarker(repInfo.Id, lbInfo);
        }

        static IList<long> GetLabeledCsetsForRep(
            RepositoryInfo repInfo,
            Dictionary<RepositoryInfo, IList<long>> labeledCsetsByRep)
        {
            IList<long> repLabeledCsets;
            if (!labeledCsetsByRep.TryGetValue(repInfo, out repLabeledCsets))
            {
                repLabeledCsets = new List<long>();
                labeledCsetsByRep.Add(repInfo, repLabeledCsets);
            }
            return repLabeledCsets;
        }

        static bool IsXlinkLabelNeeded(
            ClientXlink xlink, IList<long> repLabeledCsets)
        {
            foreach (long labeledCset in repLabeledCsets)
            {
                if (labeledCset == xlink.ChangesetId)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The suffix is the number of changesets already labeled in the repository. The first
        /// label keeps labelName, the second distinct changeset gets "name(1)" and the third gets
        /// "name(2)".
        /// </summary>
        static string GetXlinkLabelName(
            string labelName, IList<long> repLabeledCsets)
        {
            if (repLabeledCsets.Count == 0)
                return labelName;

            return string.Format(
                "{0}({1})",
                labelName, repLabeledCsets.Count);
        }
    }
}
