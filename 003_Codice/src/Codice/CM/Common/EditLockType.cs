/*
 * Byte-backed edit-lock operations with explicit values 0 through 5, so reordering the members
 * keeps each value.
 */
namespace Codice.CM.Common
{
    public enum EditLockType : byte
    {
        UnlockLegacy = 0,
        Checkin = 1,
        Undo = 2,
        UpdateLockedRevision = 3,
        Release = 4,
        Remove = 5
    }
}
