using Codice.CM.Common;

namespace Codice.Client.Commands.CheckIn
{
    public interface ICheckinOperation
    {
        CheckinResult Run(WorkspaceInfo wkInfo, CheckinParams checkinParams);
        CheckinStatus GetCheckinStatus();
    }
}
