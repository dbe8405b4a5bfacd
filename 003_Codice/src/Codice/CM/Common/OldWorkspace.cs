/*
 * Serializable workspace record: object id, name, selector bytes and type, client machine and
 * path, and owner id.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for OldWorkspace.
    /// </summary>
    [Serializable()]
    public sealed class OldWorkspace
    {
        public long ObjId;
        public string Name;
        public byte[] SelectorData;
        public short SelectorType;
        public string ClientMachine;
        public string ClientPath;
        public long FIdOwner;
    }
}
