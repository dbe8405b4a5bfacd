namespace Codice.CM.Common
{
    /// <summary>
    /// Describes the merge status into the calculated a candidate tree
    /// </summary>
    public enum MergeCandidateStatus : byte
    {
        /// <summary>
        /// Not classified yet
        /// </summary>
        NotClassified,

        /// <summary>
        /// Not loaded, merge is not possible
        /// </summary>
        NotLoaded,

        /// <summary>
        /// Both nodes are the same revision; nothing to merge
        /// </summary>
        SameRevision,

        /// <summary>
        /// Both nodes came from the same revision; nothing to merge but history is needed
        /// </summary>
        ConnectedRevision,

        /// <summary>
        /// Both nodes are disconnected; merging is needed
        /// </summary>
        NotConnectedRevision,

        /// <summary>
        /// The source was already connected to destination; nothing to merge
        /// </summary>
        AlreadySubtracted,

        /// <summary>
        /// Nothing was changed; copy the destination to the merge result
        /// </summary>
        CopyMerge,

        /// <summary>
        /// A merge of both nodes is needed
        /// </summary>
        Merge,

        /// <summary>
        /// Nothing was changed on destination, but the source had changes; copy the source to the merge result
        /// </summary>
        SourceChanged,

        /// <summary>
        /// Nothing was changed on source, but the destination had changes; copy the destination to the merge result
        /// </summary>
        DestinationChanged,

        /// <summary>
        /// Indicates that not all status are available for all nodes
        /// </summary>
        BothChanged,

        /// <summary>
        /// Nothing was changed at all; copy the destination to the merge result
        /// </summary>
        NoneChanged,

        /// <summary>
        /// Ignorable, pending to calculate new status once is stated as disconnected
        /// </summary>
        CalculateConnected,

        /// <summary>
        /// Ignorable, pending to calculate new status once is stated as connected
        /// </summary>
        CalculateConnectedSameRevision,

        /// <summary>
        /// Ignorable, pending to calculate new status once is stated as connected and changed
        /// </summary>
        CalculateCopyMerge
    }
}
