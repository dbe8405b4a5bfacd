using System.ComponentModel;

namespace Codice.CM.Common
{
    /// <summary>
    /// enDirectory is 1 here but 0 in EnumRevisionType, so values cannot be cast between the two
    /// enums.
    /// </summary>
    public enum EnumItemType : int
    {
        enRootDirectory,
        enDirectory,
        enFile,
        enSymLink,
    }


    /// <summary>
    /// Description supplies the display text; the values are implicit 0 to 2.
    /// </summary>
    public enum EnumLicenseType : int
    {
        [Description("Unlimited")]
        eltUnlimited,
        [Description("Limited by days")]
        eltLimitedDays,
        [Description("Limited by date")]
        eltLimitedDate
    }


    public enum EnumRevisionType : int
    {
        enDirectory,
        enTextFile,
        enBinaryFile,
        enSymLink,
        enNone,
        ePrivate,
    }


    /// <summary>
    /// Explicit numbers are interleaved with implicit ones; an implicit member is one more than the
    /// member before it. For example, RevisionSize is 13 and RevisionArchived is 22. Numbers 58 to
    /// 69 are unused and the highest is 106. A duplicate value compiles without error, so check
    /// which numbers are taken before adding a member.
    /// </summary>
    public enum EnumQueryAttributeType
    {
        /// <summary>This parameter uses a string as value.
        /// It's a valid OP for all the revision types.</summary>  
        Id,
        /// <summary>This parameter uses a string as value.
        /// It's a valid OP for all the revisions types.</summary>   
        Guid,
        /// <summary>This parameter uses a string as value. 
        /// It's a valid OP for all the revisions types.</summary>   
        Comment,
        /// <summary>This parameter uses a string as value. 
        /// It's a valid OP for all the revisions types.</summary>   
        Owner,
        /// <summary>This parameter uses a string as value. 
        /// It's a valid OP for all the revisions types.</summary>   
        Date,
        AttributeTypeCommon,
        AttributeValueCommon,

        /// <summary>
		/// This parameter uses a string as value. 
		/// It's a valid OP for all the revisions types.
		/// </summary>   
        ObjReplicationSourceServer,
        ObjReplicationSourceRepository,
        ObjReplicationSourceId,
        ObjReplicationLogId,
        ObjReplicationSourceDate,

        /// <summary>This parameter uses a EnumRevisionType as value.
        /// It's a valid OP for all the revision types.</summary>   
        RevisionType = 12,

        /// <summary>This parameter uses a long as value.
		/// It's a valid OP for all the revisions types.</summary>   

        RevisionSize,
        RevisionChangeset,
        RevisionBranch,

        /// <summary>This parameter uses a string as value.
		/// It's a valid OP for all the revisions types.</summary>   

        RevisionItem,
        RevisionItemId,

        /// <summary>This parameter uses a string as value.
        /// It's a valid OP for all the revision types.</summary>   
        RevisionParent,

        /// <summary>A string is needed as value. It's a valid OP for all 
        /// the revision types.</summary>   
        RevisionLast,

        /// <summary>This parameter uses a string as value. 
        /// It's a valid OP for all the revisions types.</summary>   
        RevisionReturnParent,

        /// <summary>This parameter uses a long as value. It's a valid OP for all the revision types.</summary>   
        RevisionWokspaceCheckoutId,

        /// <summary>This parameter uses a long as value.
        /// It's a valid OP for all the revision types.</summary>   
        RevisionArchived,

        /// <summary>
        /// Jumps to 95; the next member restarts at 23, right after RevisionArchived at 22.
        /// </summary>
        RevisionShelve = 95,
        MarkerName = 23,
        MarkerBranch,
        MarkerChangeset,
        BranchName,
        BranchParent,
        BranchChangesets,
        BranchItem,

        /// <summary>
        /// 101 and 103 sit between numbers used by the review and comment groups.
        /// </summary>
        BranchLastChangeset = 101,
        BranchHidden = 103,

        AttributeEntityName = 30,
        AttributeEntitySource,
        AttributeEntityValue,
        AttributeType,
        AttributeSrcObj,
        AttributeValue,

        LinkEntityName = 36,
        LinkEntitySource,
        LinkEntityDestination,
        LinkType,
        LinkSrcObj,
        LinkDstObj,

        MergeSrcBranch = 42,
        MergeDstBranch,
        MergeSrcRev,
        MergeDstRev,
        MergeSrcChangeset,
        MergeDstChangeset,

        UserName = 48,
        UserCode,

        /// <summary>This parameter uses a string as value.
        /// It's a valid OP for all the revision types.</summary>      
        UserGroup,

        /// <summary>This parameter uses a EnumActiveState as value.
        /// It's a valid OP for all the revision types.</summary>   
        UserActive,

        ChangesetId = 52,
        ChangesetBranch,
        ChangesetOnlyWithRevisions,
        ChangesetParent,
        ChangesetReturnParent,
        /// <summary>
        /// ShelveId must keep its explicit 57. Left implicit after 104, it would become 105 and
        /// collide with ReviewMergeRequestStatus.
        /// </summary>
        ChangesetIgnoreHidden = 104,
        ShelveId = 57,

        MoveSrcChangeset = 70,
        MoveSrcBranch,
        MoveSrcDirRev,
        MoveDstChangeset,
        MoveDstBranch,
        MoveDstDirRev,

        SourceId = 76,
        SourceServer,
        SourceRepository,

        ReplicationLogId = 79,
        ReplicationLogDate,
        ReplicationLogOwner,
        ReplicationLogPackage,
        ReplicationLogBranch,

        ReviewTitle = 84,
        ReviewAssignee,
        ReviewStatus,
        ReviewTarget,
        ReviewTargetId,
        ReviewTargetType,
        ReviewModifiedDate = 100,
        ReviewMergeRequestStatus = 105,
        ReviewMergeDestinationBranch = 106,

        CommentRevisionId = 90,
        CommentReviewId,
        CommentLocationSpec,
        /// <summary>
        /// 93 to 95 belong to SecuredPath, SecuredPathTag and RevisionShelve, so this continues at
        /// 96, and the next three members are 97 to 99.
        /// </summary>
        CommentParentId = 96,
        CommentType,
        CommentChangesetId,
        CommentAppliedInChangesetId,
        CommentModifiedDate = 102,

        SecuredPath = 93,
        SecuredPathTag = 94
    }


    public enum EnumQueryDirection
    {
        Forward,      //<NODE> --> <NODE,PARENT>
        Backward      //<NODE> <-- <PARENT, NODE>
    }


    /// <summary>
    /// User is 10 and 11 is skipped. RemovedRealization is 12, and the members after it run from 13
    /// to 19.
    /// </summary>
    public enum EnumQueryObjectType
    {
        Revision,
        Marker,
        Branch,
        AttributeEntity,
        Attribute,
        LinkEntity,
        Link,
        Merge,
        Changeset,
        Shelve,
        User,
        RemovedRealization = 12,
        MoveRealization,
        ReplicationLog,
        ReplicationSource,
        Review,
        ReviewComment,
        SecuredPath,
        ChangeReviewComment
    }


    /// <summary>
    /// Implicit values from add = 0 to mvbranch = 23; inserting a member shifts every later number.
    /// </summary>
    public enum EnumTriggerType : int
    {
        add,
        checkin,
        mkworkspace,
        setselector,
        merge,
        mkrep,
        rmrep,
        mkbranch,
        mklabel,
        mkatt,
        mkreview,
        editreview,
        update,
        clientcheckout,
        clientcheckin,
        security,
        replicationread,
        replicationwrite,
        chattvalue,
        rmchangeset,
        rmbranch,
        rmlabel,
        rmattribute,
        mvbranch
    }


    /// <summary>
    /// after is 0, so it is also the default value.
    /// </summary>
    public enum EnumTriggerEventType : int
    {
        after,
        before,
    }


    /// <summary>
    /// Flags on a short, so values combine, e.g. ZLib | Aes256 is 2050. Value 1 is not assigned.
    /// </summary>
    [System.Serializable]
    [System.FlagsAttribute()]
    public enum EnumCompressionType : short
    {
        None = 0,       // A nice option to chose compression only when the file 
                        // size is above some X value

        ZLib = 2,           // doesn't matter the size of the file
        NoneExternal = 256, // External implies never storing any content in the 
                            // DB.			
        Aes128 = 512,
        Aes192 = 1024,
        Aes256 = 2048
    }


    [System.Serializable]
    public enum EnumDataType : short
    {
        enData = 0,
        enExternal = 1  // This means that the server will NEVER store
                        // File Content data, but will just point to 
                        // externally downloaded data.
    }


    /// <summary>
    /// UnlimitedUsers is 24 and contains the Apm bit. HasFlag(Apm) is therefore true for it, and
    /// HasFlag(UnlimitedUsers) needs both 8 and 16. Value 2 is unused.
    /// </summary>
    [System.FlagsAttribute()]
    public enum Features : long
    {
        None = 0,
        Unity3D = 1,
        Floating = 4,
        Apm = 8,
        UnlimitedUsers = 8 + 16 //This will be deprecated but 
                                   //Apm users can't virtually use it
    }


    public enum EnumCodeReviewEntryType
    {
        OnlyLeft,
        OnlyRight,
        Equals,
        Different
    }
}
