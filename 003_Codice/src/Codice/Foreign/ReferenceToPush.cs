/*
 * Pairs a Git ref name with the commit SHA a push should set it to.
 */
namespace Codice.Foreign {
    public class ReferenceToPush {
        public readonly string RefName;
        public readonly string CommitSha;

        public ReferenceToPush(string refName, string commitSha) {
            RefName = refName;
            CommitSha = commitSha;
        }
    }
}
