/*
 * Serializable result listing extended repository info and the relationships between repositories.
 * Each RepositoryRelationship links a parent and child repository id with a replication endpoint
 * and confirmation type. It can also hold a LinkMasterInformation that pairs a repository id with
 * its master repository id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for RepositoriesInfoResult.
    /// </summary>
    [Serializable()]
    public sealed class RepositoriesInfoResult
    {
        [Serializable]
        public class RepositoryRelationship
        {
            [Serializable]
            public class LinkMasterInformation
            {
                public int RepId;
                public int MasterRepId;
            }

            public int ParentRepId;
            public int ChildRepId;
            public ReplicationEndpointIdentification ReplicationEndpointId;
            public ConfirmationType ConfirmationType;
            public LinkMasterInformation MasterInformation;
        }

        public List<RepositoriesInfoExtendedResult> ReposInfo;
        public List<RepositoryRelationship> RepositoryRelationships;
    }
}
