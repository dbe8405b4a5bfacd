/*
 * Orders organizations by name, ignoring letter case, with null entries placed before any non-null
 * organization.
 */
using System.Collections.Generic;

using Codice.Client.Common.WebApi.Responses;

namespace VcsTray.CloudDrive.Welcome.Operations;

internal class UnityOrganizationByNameComparer : IComparer<UnityOrganizationsResponse.Organization>
{
    public int Compare(
        UnityOrganizationsResponse.Organization x,
        UnityOrganizationsResponse.Organization y)
    {
        // Nulls sort first: two nulls are equal, and a null x is less than any non-null y.
        if (x == null && y == null)
            return 0;
        if (x == null)
            return -1;
        if (y == null)
            return 1;

        // Case-insensitive, so names "alpha" and "Alpha" compare as 0 and their relative order is
        // left to the sort that uses this comparer.
        return mNameComparer.Compare(x.Name, y.Name);
    }

    /// <summary>
    /// The parameterless constructor takes the culture that is current at type initialization, and
    /// the shared static instance keeps that culture from then on.
    /// </summary>
    static System.Collections.CaseInsensitiveComparer mNameComparer =
        new System.Collections.CaseInsensitiveComparer();
}
