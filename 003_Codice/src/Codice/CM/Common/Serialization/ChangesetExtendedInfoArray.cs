/*
 * Writes and reads a list of changeset records with their branch names, using the count-prefixed
 * array format of RepObjectInfoArray. Each element is the shared changeset-info fields followed by
 * one string. The read side must consume them in that same order.
 */
using System;
using System.Collections;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Serialization
{
    internal class ChangesetExtendedInfoArray : RepObjectInfoArray<ChangesetExtendedInfo>
    {
        internal ChangesetExtendedInfoArray(IList data) : base(data)
        {
        }

        protected override void SerializeRepObjectInfoElement(
            PlasticBinaryWriter bw,
            SerializedObjectManager serializator,
            ChangesetExtendedInfo csetExtendedInfo)
        {
            // A null entry still counts, so an empty record is written in its place; the reader
            // reads a record for every counted entry.
            if(csetExtendedInfo == null)
                csetExtendedInfo = new ChangesetExtendedInfo();

            serializator.SerializeChangesetInfo(csetExtendedInfo, bw);

            // A null branch name is written as an empty string, so after a round trip the reader
            // sees an empty name rather than null.
            bw.WriteString(csetExtendedInfo.BranchName ?? String.Empty);
        }

        protected override ChangesetExtendedInfo DeserializeRepObjectInfoElement(
            PlasticBinaryReader br,
            SerializedObjectManager serializator)
        {
            ChangesetExtendedInfo result = new ChangesetExtendedInfo();

            serializator.DeserializeChangesetInfo(result, br);

            result.BranchName = br.ReadString();

            return result;
        }

        protected override string Name
        {
            get { return "ChangesetExtendedInfoArray"; }
        }
    }
}
