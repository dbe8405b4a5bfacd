// SelectUserGroupDialog answers CollaboratorsPanel with a UserGroupData: whether a user was chosen,
// and which.
using Codice.CM.Common;

namespace PlasticGui.WorkspaceWindow.Security
{
    public class UserGroupData
    {
        public readonly bool Result;
        public readonly SEID User;
        public readonly string Name;

        public UserGroupData(bool result, SEID user, string name)
        {
            Result = result;
            User = user;
            Name = name;
        }

        public static readonly UserGroupData Cancelled = new UserGroupData(false, null, null);
    }
}
