using System;
using Codice.CM.Common;

namespace Codice.Client.Common.Authentication
{
    public interface IGetOnPremSignInInfo
    {
        OidcSignInInfo GetForOidc(string server, Guid state);
        SamlSignOnInfo GetForSaml(string server, Guid state);
    }
}
