/*
 * Fetches one data packet of object data for revisions in a repository on a named server, given
 * arrays of revision ids, data types and segments.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    /// <summary>
    /// Description of ICahceHandler.
    /// </summary>
    public interface ICacheHandler
    {
        DataPacket GetObjectsData(
            string server,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments);
    }
}
