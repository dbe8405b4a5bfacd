/*
 * Contract for an update outcome: an error flag, report lines and the paths of updated items.
 */
using System.Collections.Generic;

namespace Codice.Client.Commands
{
    public interface IUpdateResult
    {
        bool HasErrors();
        List<ReportLine> GetMessages();
        List<string> GetUpdatedItems();
    }
}
