/*
 * Serializable named history record whose equality uses only the inherited Id. Null or
 * non-HistoryBase objects compare unequal, and records with the same Id but different names are
 * equal and hash alike.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for HistoryBase.
    /// </summary>
    [Serializable]
    public class HistoryBase : RepObjectInfo
    {
        public override bool Equals(object obj)
        {
            HistoryBase B = obj as HistoryBase;

            if (B == null)
                return false;

            return B.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public string Name;
    }  // HistoryBase
}  // Codice.CM.Common
