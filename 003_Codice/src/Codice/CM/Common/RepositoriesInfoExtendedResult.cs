using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Extended information of one repository in a RepositoriesInfoResult.
    /// </summary>
    [Serializable]
    public class RepositoriesInfoExtendedResult
    {
    }
}
