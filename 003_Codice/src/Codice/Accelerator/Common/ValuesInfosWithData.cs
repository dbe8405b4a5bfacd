/*
 * Pairs ValueInfo entries with the DataPacket holding their data, as
 * IKeyValueHandler.GetKeyValuesWithData returns them.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.Common
{
    public class ValuesInfosWithData
    {
        public List<ValueInfo> Values;
        public DataPacket Packet;
    }
}
