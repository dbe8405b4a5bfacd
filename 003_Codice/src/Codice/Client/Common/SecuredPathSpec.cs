/*
 * Adds path, tag and a branches array that starts empty rather than null.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class SecuredPathSpec : RepObjectSpec
    {
        public string path;
        public string tag;
        public long[] branches = new long[0];
    }
}
