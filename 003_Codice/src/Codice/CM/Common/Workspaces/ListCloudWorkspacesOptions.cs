/*
 * Flags for listing cloud workspaces; OnlySharedWithMe is the only nonzero bit.
 */
using System;

namespace Codice.CM.Common.Workspaces
{
    [Flags]
    public enum ListCloudWorkspacesOptions : byte
    {
        None = 0,
        OnlySharedWithMe = 1
    }
}
