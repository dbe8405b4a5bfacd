/*
 * A data holder that adds one string field, markerName, to RepObjectSpec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class MarkerSpec : RepObjectSpec
    {
        public string markerName;
    }
}
