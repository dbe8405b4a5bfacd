/*
 * Serializable trigger description extending ObjectInfo, with Position starting at -1 and
 * RepositoryType defaulting to VCS.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class TriggerInfo : ObjectInfo
    {
        public long Id;
        public string Name;
        public EnumTriggerType Type;
        public EnumTriggerEventType EventType;
        public string Path;
        public string Filter;
        public int Position = -1;
        public RepositoryType RepositoryType = RepositoryType.VCS;
    }
}
