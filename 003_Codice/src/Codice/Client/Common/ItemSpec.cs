/*
 * Adds a path and an itemId, which starts at -1 unless assigned.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class ItemSpec : RepObjectSpec
    {
        public string path;
        public long itemId = -1;
    }
}
