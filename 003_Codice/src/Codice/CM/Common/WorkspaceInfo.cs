/*
 * Identifies a workspace by GUID. The name and client path can be changed, while the type is fixed
 * at construction and read through the Is* checks.
 */
using System;

namespace Codice.CM.Common
{
    public class WorkspaceInfo
    {
        public readonly Guid Id;
        public readonly WorkspaceType Type;
        public string Name;
        public string ClientPath;

        public bool IsDynamic
        {
            get { return Type == WorkspaceType.Dynamic; }
        }

        public bool IsCloudDrive
        {
            get { return Type == WorkspaceType.CloudDrive; }
        }

        public bool IsTemporary
        {
            get { return Type == WorkspaceType.Temporary; }
        }

        public WorkspaceInfo(string name, string path, Guid guid, WorkspaceType type)
        {
            Name = name;
            ClientPath = path;
            Id = guid;
            Type = type;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is WorkspaceInfo))
                return false;

            WorkspaceInfo other = (WorkspaceInfo)obj;
            // Equality uses only Id, so two instances with different names or paths compare equal.
            // GetHashCode is inherited rather than overridden here.
            return other.Id == Id;
        }

        /// <summary>
        /// Standard is 0, so default(WorkspaceType) is Standard.
        /// </summary>
        public enum WorkspaceType
        {
            Standard = 0,
            Dynamic = 1,
            Temporary = 2,
            CloudDrive = 3,
        }
    }
}
