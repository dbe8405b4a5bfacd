using System.Collections.Generic;

namespace Codice.Client.Common.Authentication
{
    public interface IGetAuthProviders
    {
        List<AuthProvider> Get();
    }
}
