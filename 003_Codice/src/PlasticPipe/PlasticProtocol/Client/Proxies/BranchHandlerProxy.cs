/*
 * Implements the branch operations of IBranchHandler on the client side by turning each call into
 * a request message that is sent to one PlasticServer through the IInvokeMethod given at
 * construction. Each method follows the same order: fill a request message, create an empty
 * response message of the matching type, call Invoke with the server, the PlasticMethods entry and
 * both messages, then read the result out of the response that Invoke has filled. The two fields
 * are the only state shared between calls, and each call builds its own messages. DeleteBranch,
 * HideBranches and UnhideBranches also turn version or method-not-found errors from the server
 * into a retry or a CmException that names the server's OriginalUrl.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class BranchHandlerProxy : IBranchHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Both arguments are stored as given and used by every later call; neither is checked for
        /// null here.
        /// </summary>
        public BranchHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        BranchInfo IBranchHandler.CreateBranch(BranchInfo info)
        {
            CreateBranchMessage requestMessage = new CreateBranchMessage()
            {
                BranchInfo = info
            };

            BranchInfoResponseMessage responseMessage = new BranchInfoResponseMessage();

            // Invoke fills responseMessage in place, so the BranchInfo returned is whatever the
            // server wrote into it for the new branch.
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateBranch,
                requestMessage, responseMessage);

            return responseMessage.BranchInfo;
        }

        /// <summary>
        /// Works like the single-argument CreateBranch, but sends utcTimeTicks with the branch
        /// through its own message type and its own PlasticMethods entry.
        /// </summary>
        BranchInfo IBranchHandler.CreateBranch(BranchInfo info, ulong utcTimeTicks)
        {
            CreateBranchWithUtcTimeTicksMessage requestMessage = new CreateBranchWithUtcTimeTicksMessage()
            {
                BranchInfo = info,
                UtcTimeTicks = utcTimeTicks
            };

            BranchInfoResponseMessage responseMessage = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateBranchWithUtcTicks,
                requestMessage, responseMessage);

            return responseMessage.BranchInfo;
        }

        /// <summary>
        /// The answer is the Response flag of a BoolResponseMessage that the server filled.
        /// </summary>
        bool IBranchHandler.CheckBranchExists(BranchInfo info)
        {
            CheckBranchExistsMessage requestMessage = new CheckBranchExistsMessage()
            {
                BranchInfo = info
            };

            BoolResponseMessage responseMessage = new BoolResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckBranchExists,
                requestMessage, responseMessage);

            return responseMessage.Response;
        }

        void IBranchHandler.DeleteBranch(RepId repId, long branchId, DeleteBranchOptions options)
        {
            DeleteBranchMessage requestMessage = new DeleteBranchMessage();
            // Only a request with options other than None is raised to version 1; with None the
            // message keeps the version it was constructed with.
            if (options != DeleteBranchOptions.None)
                requestMessage.Version = 1;
            requestMessage.RepId = repId;
            requestMessage.BranchId = branchId;
            requestMessage.Options = options;

            VoidMessage responseMessage = new VoidMessage();
            // If the server rejects the version, the request is sent once more at version 0; a
            // second version error is not caught.
            try
            {
                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.DeleteBranch, requestMessage, responseMessage);
            }
            catch (PlasticPipe.PlasticProtocol.Messages.MethodVersion.
                    MethodVersionNotSupportedException ex)
            {
                // A request that was already at version 0 has nothing lower to fall back to, so
                // the version error is rethrown unchanged.
                if (requestMessage.Version == 0)
                    throw;

                // fall back to v0 for old servers
                requestMessage.Version = 0;

                // A new response object keeps anything the failed call may have written out of the
                // retry.
                responseMessage = new VoidMessage();

                try
                {
                    mInvokeMethod.Invoke(mServer,
                        PlasticMethods.DeleteBranch, requestMessage, responseMessage);
                }
                catch (CmException e)
                {
                    // Only this key is translated; any other CmException from the retry propagates
                    // as it is.
                    if (e.KeyMessage != "CANT_REMOVE_BRANCH_WITH_CHANGESETS")
                        throw;

                    // The refusal is reported as an unsupported delete with changesets for
                    // mServer.OriginalUrl, with the first version exception ex as the inner cause.
                    throw new CmException(ex, "DELETE_BRANCH_AND_CHANGESETS_NOT_SUPPORTED",
                        new object[] { mServer.OriginalUrl });
                }
            }
        }

        void IBranchHandler.RenameBranch(RepId repId, long branchId, string newName)
        {
            RenameBranchMessage requestMessage = new RenameBranchMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchId = branchId;
            requestMessage.NewName = newName;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.RenameBranch, requestMessage, responseMessage);
        }

        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, System.Guid brGuid)
        {
            GetBranchInfoByGuidMessage requestMessage = new GetBranchInfoByGuidMessage();
            requestMessage.RepId = repId;
            requestMessage.GUID = brGuid;

            BranchInfoResponseMessage responseMessage = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetBranchInfoByGuid, requestMessage, responseMessage);

            return responseMessage.BranchInfo;
        }

        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, long branchId)
        {
            GetBranchInfoByIdMessage requestMessage = new GetBranchInfoByIdMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchId = branchId;

            BranchInfoResponseMessage responseMessage = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetBranchInfoById, requestMessage, responseMessage);

            return responseMessage.BranchInfo;
        }

        /// <summary>
        /// The list returned is the one read from the response, not branchIds, so its order and
        /// length are whatever the server sends back.
        /// </summary>
        List<BranchInfo> IBranchHandler.GetBranchInfos(RepId repId, List<long> branchIds)
        {
            GetBranchInfosMessage requestMessage = new GetBranchInfosMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchIds = branchIds;

            BranchInfoListResponseMessage responseMessage = new BranchInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetBranchInfos, requestMessage, responseMessage);

            return responseMessage.BranchInfoList;
        }

        BranchInfo IBranchHandler.GetBranchInfoByName(RepId repId, string brName)
        {
            GetBranchInfoByNameMessage requestMessage = new GetBranchInfoByNameMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchName = brName;

            BranchInfoResponseMessage responseMessage = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetBranchInfoByName, requestMessage, responseMessage);

            return responseMessage.BranchInfo;
        }

        /// <summary>
        /// The result is the array carried by BranchInfoArrayResponseMessage, unlike
        /// GetBranchInfos, which returns a List.
        /// </summary>
        BranchInfo[] IBranchHandler.GetBranchList(RepId repId)
        {
            GetBranchListMessage requestMessage = new GetBranchListMessage();
            requestMessage.RepId = repId;

            BranchInfoArrayResponseMessage responseMessage = new BranchInfoArrayResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetBranchList, requestMessage, responseMessage);

            return responseMessage.BranchInfoArray;
        }

        BranchInfo IBranchHandler.GetMainBranch(RepId repId)
        {
            GetMainBranchMessage requestMessage = new GetMainBranchMessage();
            requestMessage.RepId = repId;

            BranchInfoResponseMessage responseMessage = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetMainBranch, requestMessage, responseMessage);

            return responseMessage.BranchInfo;
        }

        void IBranchHandler.UpdateBranchHead(RepId repId, long branchId, long changesetId)
        {
            UpdateBranchHeadMessage requestMessage = new UpdateBranchHeadMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchId = branchId;
            requestMessage.ChangesetId = changesetId;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.UpdateBranchHead, requestMessage, responseMessage);
        }

        bool IBranchHandler.IsBranchEmpty(RepId repId, long branchId)
        {
            IsBranchEmptyMessage requestMessage = new IsBranchEmptyMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchId = branchId;

            BoolResponseMessage responseMessage = new BoolResponseMessage();

            mInvokeMethod.Invoke(mServer,
                PlasticMethods.IsBranchEmpty, requestMessage, responseMessage);

            return responseMessage.Response;
        }

        void IBranchHandler.HideBranches(RepId repId, List<long> branchIds)
        {
            HideBranchesMessage requestMessage = new HideBranchesMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchIds = branchIds;

            VoidMessage responseMessage = new VoidMessage();

            // A server without the HideBranches method raises MethodNotFoundException; that case
            // alone is converted, and other errors pass through.
            try
            {
                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.HideBranches, requestMessage, responseMessage);
            }
            catch (PlasticPipe.PlasticProtocol.Messages.MethodVersion.
                MethodNotFoundException)
            {
                // The new CmException carries only the key and the server URL; the
                // MethodNotFoundException is not attached, unlike the inner cause kept in
                // DeleteBranch.
                throw new CmException("HIDE_UNHIDE_BRANCH_NOT_SUPPORTED",
                    new object[] { mServer.OriginalUrl });
            }
        }

        void IBranchHandler.UnhideBranches(RepId repId, List<long> branchIds)
        {
            UnhideBranchesMessage requestMessage = new UnhideBranchesMessage();
            requestMessage.RepId = repId;
            requestMessage.BranchIds = branchIds;

            VoidMessage responseMessage = new VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer,
                    PlasticMethods.UnhideBranches, requestMessage, responseMessage);
            }
            catch (PlasticPipe.PlasticProtocol.Messages.MethodVersion.
                MethodNotFoundException)
            {
                // Shares the key used by HideBranches, so callers see one error for both
                // directions when the server lacks the method.
                throw new CmException("HIDE_UNHIDE_BRANCH_NOT_SUPPORTED",
                    new object[] { mServer.OriginalUrl });
            }
        }

        /// <summary>
        /// Exposes the invoker given at construction, so code holding the proxy as
        /// IPlasticProtocolProxy can reach it.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Target of every Invoke call in this class; its OriginalUrl is also the argument of the
        /// not-supported errors.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
