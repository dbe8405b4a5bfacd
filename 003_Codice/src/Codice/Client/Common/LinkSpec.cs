/*
 * Adds lnkName plus numeric srcObj and dstObj fields, both starting at -1.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class LinkSpec : RepObjectSpec
    {
        public string lnkName;
        public long srcObj = -1;
        public long dstObj = -1;
    }
}
