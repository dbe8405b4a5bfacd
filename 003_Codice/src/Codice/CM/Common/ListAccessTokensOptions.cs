using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Describes what access tokens to list from cloud
    /// </summary>
    [Flags]
    public enum ListAccessTokensOptions : byte
    {
        // Only return the access tokens of the signed-on user
        OnlyCurrentUser = 0,

        // Return the access tokens of other users and the signed-on user
        AllUsers = 1
    }
}
