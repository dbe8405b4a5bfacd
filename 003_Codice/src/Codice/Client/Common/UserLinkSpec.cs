/*
 * Holds lnkName with srcObj and dstObj as RepObjectSpec references rather than numeric ids.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class UserLinkSpec : RepObjectSpec
    {
        public string lnkName;
        public RepObjectSpec srcObj;
        public RepObjectSpec dstObj;
    }
}
