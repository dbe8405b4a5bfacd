/*
 * Writes blobs to files, reads revision trees and sets the Git LFS URL.
 */
namespace Codice.Foreign
{
    public interface IGitPuller
    {
        long GetFile(string blobSha, string outputFile);
        TreeForeignNode GetForeignTree(string rev);
        void UpdateGitLfsConfigUrl(string url);
    }
}
