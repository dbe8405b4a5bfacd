using System.Collections.Generic;

namespace VcsTray.CloudDrive.Monitoring;

/// <summary>
/// Receives the organization names as a plain list of strings.
/// </summary>
internal interface IOrganizationsUpdateListener
{
    void OnOrganizationsUpdated(List<string> organizations);
}
