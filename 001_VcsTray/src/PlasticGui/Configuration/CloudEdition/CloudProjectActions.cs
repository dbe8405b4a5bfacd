/*
 * Builds the message shown when creating a workspace fails by putting a fixed sentence before the
 * given error text.
 */
namespace PlasticGui.Configuration.CloudEdition
{
    public static class CloudProjectActions
    {
        public static string CreateWorkspaceError(string errorMessage)
        {
            return "The workspace cannot be created. " + errorMessage;
        }
    }
}
