using Codice.CM.Common;

namespace PlasticGui.WorkspaceWindow.Security
{
    /// <summary>
    /// The text of a security member in the columns of a members table.
    /// </summary>
    public static class SecurityMemberView
    {
        public static string GetColumnText(string columnName, SecurityMember securityMember)
        {
            if (columnName == PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle))
                return securityMember.Name;

            if (columnName == PlasticLocalization.GetString(PlasticLocalization.Name.TypeTitle))
                return securityMember.IsGroup ? GROUP : USER;

            return string.Empty;
        }

        const string USER = "User";
        const string GROUP = "Group";
    }
}
