/*
 * A data holder that adds one long field, shNumber, to RepObjectSpec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class ShelveSpec : RepObjectSpec
    {
        public long shNumber;
    }
}
