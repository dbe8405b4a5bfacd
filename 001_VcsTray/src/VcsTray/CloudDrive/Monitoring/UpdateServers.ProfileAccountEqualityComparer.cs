using System;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static partial class UpdateServers
    {
        partial class ProfileAccountEqualityComparer
        {
            /// <summary>
            /// Built from the same two values that Equals compares, so equal accounts hash alike.
            /// </summary>
            public int GetHashCode(ProfileAccount obj)
            {
                return HashCode.Combine(obj.WorkingMode, obj.SecurityConfig);
            }
        }
    }
}
