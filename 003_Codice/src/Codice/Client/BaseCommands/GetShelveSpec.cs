/*
 * Parses a shelve spec string with SpecGenerator and returns the resulting ShelveSpec.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class GetShelveSpec
    {
        public static ShelveSpec Get(string spec, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator generator = new SpecGenerator();

            ShelveSpec shelveSpec = generator.GenShelveSpec(
                false, spec, unityOrgResolver);

            // Any null result from the generator is reported as the id-must-be-greater-than-zero
            // error, whatever made the parse fail.
            if (shelveSpec == null)
            {
                throw new CmClientException(
                    "SHELVE_ID_GREATER_THAN_ZERO");
            }

            return shelveSpec;
        }
    }
}
