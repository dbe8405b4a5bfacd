/*
 * Serializable pair that links a label GUID to a changeset GUID.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class CandidateLabels
    {
        public Guid Label;
        public Guid Changeset;
    }
}
