/*
 * One page of purge history, with start, limit, total count and the entries.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Purge
{
    public class PurgeHistoryResult
    {
        public int Start;
        public int Limit;
        public int Total;
        public List<PurgeHistoryEntry> History;
    }
}
