/*
 * Read-only record of an annotated tag, built by GitPuller.GetTagExtendedInfo: the commit SHA the
 * tag finally points to, the tag message, the tagger's name and the tagger time as UTC ticks.
 */
namespace Codice.Foreign
{
    public class GitTagExtendedInfo
    {
        public string Comment { get { return mComment; } }
        public string Owner { get { return mOwner; } }
        public long TimeStamp { get { return mTimeStamp; } }
        public string TargetSha { get { return mTargetSha; } }

        public GitTagExtendedInfo(
            string target,
            string comment,
            string owner,
            long timeStamp)
        {
            mTargetSha = target;
            mComment = comment;
            mOwner = owner;
            mTimeStamp = timeStamp;
        }

        string mTargetSha;
        string mComment;
        string mOwner;
        long mTimeStamp;
    }
}
