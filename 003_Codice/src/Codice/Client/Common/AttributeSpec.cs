/*
 * A data holder that adds one public string field, Name, to RepObjectSpec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class AttributeSpec : RepObjectSpec
    {
        public string Name;
    }
}
