using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// Asks where the external data of a segment is when the catalog does not know it.
    /// </summary>
    public delegate OnExternalDataNeededResult OnExternalDataNeeded(
        ExternalDataInfo external, string fileSpec, ulong segment);
}
