/*
 * Adds a Server string and a TriggerInfo field, trgInfo, to ObjectSpec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class TriggerSpec : ObjectSpec
    {
        public string Server;
        public TriggerInfo trgInfo;
    }
}
