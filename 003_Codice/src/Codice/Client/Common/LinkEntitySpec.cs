/*
 * A data holder that adds one string field, lnkName, to RepObjectSpec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class LinkEntitySpec : RepObjectSpec
    {
        public string lnkName;
    }
}
