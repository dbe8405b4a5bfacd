/*
 * Stores and queries per-item results. Resulting revisions and filesystem protection values are
 * keyed by numeric item id, and revisions, xlinks and protection values are keyed by Guid. Lookups
 * use bool-returning Try methods with out parameters. Only the long-keyed revision and protection
 * entries have Contains and Remove members; the Guid-keyed entries offer only get and update, so
 * nothing here removes them once set.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public interface IResultFinder
    {
        bool ContainsRevisionForItem(
            long itemId);

        bool TryGetResultRevision(
            long itemId,
            out RevisionInfo rev);

        void UpdateResultRevision(
            long itemId,
            RevisionInfo rev);

        void RemoveResultRevision(long itemId);

        bool ContainsFsProtectionForItem(
            long itemId);

        bool TryGetResultFsProtection(
            long itemId,
            out int fsProtection);

        void UpdateResultFsProtection(
            long itemId,
            int fsProtection);

        void RemoveResultFsProtection(
            long itemId);

        void UpdateXlinkResultRevision(
            System.Guid itemId,
            RevisionInfo rev);

        bool TryGetXlinkResultRevision(
            System.Guid itemId,
            out RevisionInfo rev);

        bool TryGetResultXlink(
            System.Guid itemId,
            out Xlink xlink);

        void UpdateXlinkResult(
            System.Guid itemId,
            Xlink xlink);

        bool TryGetXlinkResultFsProtection(
            System.Guid itemId,
            out int fsProtection);

        void UpdateXlinkResultFsProtection(
            System.Guid itemId,
            int fsProtection);
    }
}
