/*
 * Fixed permission sets for cloud workspaces, each built at compile time by OR-ing Permissions
 * flags: an owner default, the rights tied to an object's owner, a default for users a workspace
 * is shared with, and a set of administrator rights.
 */
namespace Codice.CM.Common.Workspaces
{
    public static class CloudWorkspacePermissions
    {
        /// <summary>
        /// Holds every defined flag except advancedquery, so it equals ALL_PERMISSIONS (905969663)
        /// with purge added.
        /// </summary>
        public const Permissions WORKSPACE_OWNER_DEFAULT_PERMISSIONS =
            Permissions.chgperm |
            Permissions.view |
            Permissions.rm |
            Permissions.read |
            Permissions.chgowner |
            Permissions.rename |
            Permissions.mkrepository |
            Permissions.change |
            Permissions.add |
            Permissions.mktoplevelbranch |
            Permissions.mktrigger |
            Permissions.rmchangeset |
            Permissions.mkattr |
            Permissions.mklabel |
            Permissions.replicateread |
            Permissions.rmrepository |
            Permissions.replicatewrite |
            Permissions.move |
            Permissions.rmtrigger |
            Permissions.rmattr |
            Permissions.rmlabel |
            Permissions.ci |
            Permissions.applylabel |
            Permissions.mergefrom |
            Permissions.mkchildbranch |
            Permissions.applyattr |
            Permissions.changecomment |
            Permissions.configlocks |
            Permissions.purge;

        /// <summary>
        /// Holds only removal, rename, label and attribute application and comment-change rights;
        /// on its own it grants neither view nor read.
        /// </summary>
        public const Permissions OBJECT_OWNER_PERMISSIONS =
            Permissions.rm |
            Permissions.rename |
            Permissions.rmchangeset |
            Permissions.rmrepository |
            Permissions.rmtrigger |
            Permissions.rmattr |
            Permissions.rmlabel |
            Permissions.applylabel |
            Permissions.applyattr |
            Permissions.changecomment;

        /// <summary>
        /// Shared users can view, read, change, add, check in, branch, merge, replicate, move and
        /// remove through rm. They get no permission or owner changes, repository creation or
        /// removal, trigger rights, purge, or the specific removal rights for changesets,
        /// attributes and labels.
        /// </summary>
        public const Permissions SHARE_USER_DEFAULT_PERMISSIONS =
            Permissions.view |
            Permissions.rm |
            Permissions.read |
            Permissions.change |
            Permissions.add |
            Permissions.mktoplevelbranch |
            Permissions.mkattr |
            Permissions.mklabel |
            Permissions.replicateread |
            Permissions.replicatewrite |
            Permissions.move |
            Permissions.ci |
            Permissions.applylabel |
            Permissions.mergefrom |
            Permissions.mkchildbranch |
            Permissions.applyattr |
            Permissions.changecomment |
            Permissions.configlocks;

        /// <summary>
        /// Eight flags: permission and owner changes, view, rename, trigger creation and removal,
        /// repository removal, and purge.
        /// </summary>
        public const Permissions CLOUD_ADMINISTRATOR_PERMISSIONS_MASK =
            Permissions.chgperm |
            Permissions.view |
            Permissions.chgowner |
            Permissions.rename |
            Permissions.mktrigger |
            Permissions.rmrepository |
            Permissions.rmtrigger |
            Permissions.purge;
    }
}
