/*
 * Pairs a reviewer identity with that reviewer's review status.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class CodeReviewerInfo
    {
        public SEID Reviewer;
        public CodeReviewStatus Status;
    }
}
