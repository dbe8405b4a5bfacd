/*
 * A repository id made of two unsigned numbers and compared by value. With a sequential layout and
 * Pack 1, its two fields sit back to back in eight bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Codice.CM.Common
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RepId : IEquatable<RepId>
    {
        /// <summary>
        /// Both parts set to uint.MaxValue mark an invalid id.
        /// </summary>
        public static readonly RepId Invalid = new(uint.MaxValue, uint.MaxValue);

        public uint Id;
        public uint DeprecatedModuleId;
        public const char REPID_MODULE_SEPARATOR = '_';
        const uint DefaultModule = 0;

        public RepId(uint id)
            : this(id, DefaultModule) { }

        public RepId(uint id, uint deprecatedModuleId)
        {
            Id = id;
            DeprecatedModuleId = deprecatedModuleId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is RepId)) return false;

            return Equals((RepId)obj);
        }

        public override int GetHashCode()
        {
            // Folds both parts into one code, so ids differing only in module still tend to hash
            // apart.
            return (int)Id * 397 ^ (int)DeprecatedModuleId;
        }

        public override string ToString()
        {
            // Module 0 prints only the id: RepId(5) gives 5. RepId(5, 2) gives 5_2, and Invalid
            // gives Invalid.
            if (DeprecatedModuleId == DefaultModule)
            {
                return Id.ToString();
            }

            if (Equals(Invalid))
                return "Invalid";

            return Id + "_" + DeprecatedModuleId;
        }

        public bool Equals(RepId other)
        {
            return other.Id == Id && other.DeprecatedModuleId == DeprecatedModuleId;
        }
    }
}
