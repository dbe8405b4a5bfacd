/*
 * Exposes one shared SEID instance, created once, as USER.
 */
using Codice.CM.Common;

namespace VcsTray.Vfs.Writable
{
    internal static class PlasticDriveUser
    {
        internal static readonly SEID USER = new SEID("plasticdrive", false);
    }
}
