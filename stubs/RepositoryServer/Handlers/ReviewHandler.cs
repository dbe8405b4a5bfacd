// STAND-IN: the repository server's ReviewHandler (IServerReviewHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class ReviewHandler : IServerReviewHandler
    {
        public ReviewHandler(Store store)
        {
            mStore = store;
        }

        public ReviewInfo EditLegacyReview(
            uint orgId,
            RepId repId,
            ReviewInfo editedReview,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("EditLegacyReview");
        }

        public ReviewCommentInfo CreateComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo commentInfo,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateComment");
        }

        public void SetCodeReviewCommentAppliedInChangeset(
            uint orgId,
            RepId repId,
            long codeReviewCommentId,
            long changesetId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("SetCodeReviewCommentAppliedInChangeset");
        }

        public List<ReviewInfo> GetReviewsByTypeId(
            uint orgId,
            RepId repId,
            ObjectType type,
            long id,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetReviewsByTypeId");
        }

        readonly Store mStore;
    }
}
