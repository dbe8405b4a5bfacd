/*
 * Parses an id as a long, treating null or empty as success with result -1.
 */
namespace Codice.Client.Common.Specs
{
    internal static class IdParser
    {
        internal static bool TryParse(string id, out long result)
        {
            if(string.IsNullOrEmpty(id))
            {
                result = -1;
                return true;
            }

            return long.TryParse(id, out result);
        }
    }
}
