/*
 * Converts a sync mapping to and from one string of the form GUID|repspec|URL. Parse cuts the GUID
 * at the first '|'. It then looks for the second '|' only after the first '@', so the repspec must
 * contain '@', and the URL keeps everything after that separator, including any further '|'. Any
 * missing part, or a GUID that fails to parse, throws CmException SYNC_ATTRIBUTE_UNPARSEABLE.
 */
using System;

namespace Codice.CM.Common.Sync
{
    public static class SyncAttributeParser
    {
        public static string Serialize(SyncRepositoryMapping mapping)
        {
            return string.Concat(
                mapping.RepositoryGuid, SEPARATOR,
                mapping.RepSpecForDisplay, SEPARATOR,
                mapping.Url);
        }

        public static SyncRepositoryMapping Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            SyncRepositoryMapping result = new SyncRepositoryMapping();

            int separatorIdx1 = data.IndexOf(SEPARATOR);
            if (separatorIdx1 == -1)
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            result.RepositoryGuid = ParseGuid(
                data.Substring(0, separatorIdx1));
            int atIdx = data.IndexOf("@");
            if (atIdx == -1)
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            int separatorIdx2 = data.IndexOf(SEPARATOR, atIdx + 1);
            if (separatorIdx2 == -1)
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            result.RepSpecForDisplay = data.Substring(separatorIdx1 + 1,
                separatorIdx2 - separatorIdx1 - 1);

            result.Url = data.Substring(separatorIdx2 + 1);

            return result;
        }

        static Guid ParseGuid(string guid)
        {
            try
            {
                // Any failure of the Guid constructor is rethrown as the same unparseable error
                // the other checks use.
                return new Guid(guid);
            }
            catch
            {
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");
            }
        }

        const char SEPARATOR = '|';
    }
}
