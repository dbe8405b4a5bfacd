using System;
using System.Collections.Generic;

namespace Codice.CM.Triggers
{
    /// <summary>
    /// Per-operation data shared by every trigger in one run. Each trigger's filter narrows its
    /// own copy of Input, so later triggers see the whole list.
    /// </summary>
    public sealed class TriggerExecutionBlock
    {
        public TriggerExecutionBlock(
            string filter,
            Guid projectGuid,
            string repName,
            Guid repGuid,
            object rawInput)
        {
            TriggerFilter = filter;

            ProjectGuid = projectGuid;

            RepositoryName = repName;
            RepositoryGuid = repGuid;

            RawInput = rawInput;
        }

        public readonly string TriggerFilter;

        public readonly string RepositoryName;
        public readonly Guid RepositoryGuid;

        public readonly Guid ProjectGuid;
        public readonly object RawInput;

        /// <summary>
        /// Input lines the filter matches against; a trigger gets the matching subset when its
        /// filter keeps some of them.
        /// </summary>
        public readonly List<string> Input = new List<string>();
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();

        public readonly Dictionary<string, string> TriggerVariables = new Dictionary<string, string>();
    }
}
