/*
 * Serializable checkin outcome: the resulting TreeNode, the created changeset id and string, and a
 * HasAfterTrigger flag that defaults to false.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CheckInResult.
    /// </summary>
    [Serializable]
    public class CheckInResult
    {
        public TreeNode Tree;
        public long CreatedChangesetId;
        public string CreatedChangesets;
        public bool HasAfterTrigger = false;
    }
}
