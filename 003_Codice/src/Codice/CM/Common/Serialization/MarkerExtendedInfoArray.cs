using System;
using System.Collections;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Serialization
{
    internal class MarkerExtendedInfoArray : RepObjectInfoArray<MarkerExtendedInfo>
    {
        internal MarkerExtendedInfoArray(IList data) : base(data)
        {
        }

        protected override void SerializeRepObjectInfoElement(
            PlasticBinaryWriter bw,
            SerializedObjectManager serializator,
            MarkerExtendedInfo markerExtendedInfo)
        {
            // A null element still counts, so an empty record (with an empty name, since a null
            // string can't be written) is written in its place; the reader expects a full record
            // per counted element.
            if (markerExtendedInfo == null)
                markerExtendedInfo = new MarkerExtendedInfo() { Name = String.Empty };

            serializator.SerializeMarkerInfo(markerExtendedInfo, bw);

            // A null branch name goes out as empty and so comes back as empty, not null.
            bw.WriteString(markerExtendedInfo.BranchName ?? String.Empty);
            bw.WriteInt64(markerExtendedInfo.BranchId);
        }

        protected override MarkerExtendedInfo DeserializeRepObjectInfoElement(
            PlasticBinaryReader br,
            SerializedObjectManager serializator)
        {
            MarkerExtendedInfo result = new MarkerExtendedInfo();

            // Must mirror SerializeMarkerInfo field for field, followed by name then id in write
            // order.
            serializator.DeserializeMarkerInfoFields(result, br);

            result.BranchName = br.ReadString();
            result.BranchId = br.ReadInt64();

            return result;
        }

        protected override string Name
        {
            get { return "MarkerExtendedInfoArray"; }
        }
    }
}
