/*
 * Converts between TreeForeignXlink nodes and Xlink objects: it builds a new one, builds an edited
 * one from a parent Xlink, and converts back given a root repository name and changeset. It also
 * compares target repositories.
 */
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public interface IGitXlinkTranslator
    {
        Xlink GetNewXlink(TreeForeignXlink foreignXlink);

        Xlink GetEditedXlink(
            TreeForeignXlink foreignXlink,
            Xlink parent);

        TreeForeignXlink GetForeignXlinkNode(
            Xlink xlink,
            string rootRepName, long rootCset);

        bool IsSameTargetRepository(
            TreeForeignXlink foreignXlink,
            Xlink xlink);
    }
}
