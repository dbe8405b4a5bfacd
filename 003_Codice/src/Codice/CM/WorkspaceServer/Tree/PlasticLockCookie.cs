using System.Threading;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// The cookie that PlasticReaderWriterLock hands out on an upgrade and takes back on the
    /// downgrade.
    /// </summary>
    public struct PlasticLockCookie
    {
        internal LockCookie Cookie;
    }
}
