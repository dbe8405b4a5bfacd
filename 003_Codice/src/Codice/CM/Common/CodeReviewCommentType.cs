namespace Codice.CM.Common
{
    /// <summary>
    /// Serialized with explicit byte values, so existing numbers must stay fixed when new types are
    /// added.
    /// </summary>
    [System.Serializable]
    public enum CodeReviewCommentType : byte
    {
        Comment = 0, // General comment
        Change = 1, // Requested change by code reviewer
        Question = 2, // Clarifying question
        Conversation = 3, // Marks the beginning of a Conversation. Any comment that replies to this will be considered a Conversation
        Timeline = 4, // Marks an event in the review's timeline (e.g. reset status)
        Script = 5, // Marks a comment for script-consumption. E.g. you could script to automarge a given branch against another (to automate code validation)
        Discarded = 6, // Marks a comment as discarded. We don't delete comments, we archive them to retain history
        Added = 7, // Inline comment on an added line
        Deleted = 8, // Inline comment on a deleted line
    }
}
