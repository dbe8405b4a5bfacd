/*
 * Compares instances by identity: Equals is ReferenceEquals and the hash comes from
 * RuntimeHelpers.GetHashCode, ignoring any overrides, so two equal-valued objects stay distinct
 * keys. Both members are reachable only through IEqualityComparer<T>.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Codice.CM.Common
{
    public class ReferenceEqualityComparer<T> : IEqualityComparer<T>
        where T : class
    {
        bool IEqualityComparer<T>.Equals(T x, T y)
        {
            return ReferenceEquals(x, y);
        }

        int IEqualityComparer<T>.GetHashCode(T obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
