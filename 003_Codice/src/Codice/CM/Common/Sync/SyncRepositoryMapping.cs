/*
 * Holds one sync mapping: repository GUID, display repository spec and URL.
 */
using System;

namespace Codice.CM.Common.Sync
{
    public class SyncRepositoryMapping
    {
        public Guid RepositoryGuid;
        public string RepSpecForDisplay;
        public string Url;
    }
}
