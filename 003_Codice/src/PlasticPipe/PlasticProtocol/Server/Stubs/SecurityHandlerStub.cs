/*
 * Serves the security part of the server protocol. It claims a block of method codes, and
 * ProcessMessage sends each code to a private method. That method deserializes the request from
 * the reader and calls finished.Notify(). It then calls one IServerSecurityHandler operation with
 * the caller's organization id, user and machine name from CmCallContext.Current, and wraps the
 * result in a response message. ACL, ownership and secured-path calls also pass the current
 * transaction, while member, user, sign-in and access-token calls do not. GetSEID is the only path
 * that writes back on the connection: for request version 1 it runs an Active Directory handshake
 * over the reader's inner stream before notifying.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Handles and ProcessMessage take the same method code: Handles answers from mMethodRange
    /// alone, while ProcessMessage does the reading and the handler call. The only state is
    /// read-only collaborators set in the constructor, plus one static string.
    /// </summary>
    public class SecurityHandlerStub : IStub
    {
        public bool Handles(PlasticMethods method)
        {
            // Membership comes from mMethodRange and the Begin/End bounds set in the constructor,
            // not from the switch in ProcessMessage, so the two must be kept in step when method
            // codes are added.
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Each case passes the same reader and finished callback to a private method that
            // reads its own request type, and returns that method's response message unchanged.
            switch (method)
            {
                case PlasticMethods.SetPermissions:
                    return SetPermissions(reader, finished);
                case PlasticMethods.RemovePermissions:
                    return RemovePermissions(reader, finished);
                case PlasticMethods.CalculateAcl:
                    return CalculateAcl(reader, finished);
                case PlasticMethods.RemoveInheritance:
                    return RemoveInheritance(reader, finished);
                case PlasticMethods.AddInheritance:
                    return AddInheritance(reader, finished);
                case PlasticMethods.ReplaceInheritance:
                    return ReplaceInheritance(reader, finished);
                case PlasticMethods.SetOwner:
                    return SetOwner(reader, finished);
                case PlasticMethods.GetOwner:
                    return GetOwner(reader, finished);
                case PlasticMethods.GetSecurityMembers:
                    return GetSecurityMembers(reader, finished);
                case PlasticMethods.GetUsers:
                    return GetUsers(reader, finished);
                case PlasticMethods.GetGroups:
                    return GetGroups(reader, finished);
                case PlasticMethods.GetGroupSecurityMembers:
                    return GetGroupSecurityMembers(reader, finished);
                case PlasticMethods.GetSecurityMemberFromName:
                    return GetSecurityMemberFromName(reader, finished);
                case PlasticMethods.GetActiveUsers:
                    return GetActiveUsers(reader, finished);
                case PlasticMethods.GetInactiveUsers:
                    return GetInactiveUsers(reader, finished);
                case PlasticMethods.GetMaxUsersNumber:
                    return GetMaxUsersNumber(reader, finished);
                case PlasticMethods.ActivateUser:
                    return ActivateUser(reader, finished);
                case PlasticMethods.IsAdministrator:
                    return IsAdministrator(reader, finished);
                case PlasticMethods.DeactivateUser:
                    return DeactivateUser(reader, finished);
                case PlasticMethods.ChangeUserPassword:
                    return ChangeUserPassword(reader, finished);
                case PlasticMethods.GetOidcSignInUrl:
                    return GetOidcSignInUrl(reader, finished);
                case PlasticMethods.GetSamlSignOnInfo:
                    return GetSamlSignOnInfo(reader, finished);
                case PlasticMethods.GetSeid:
                    return GetSEID(reader, finished);
                case PlasticMethods.GetNameFromSeid:
                    return GetNameFromSEID(reader, finished);
                case PlasticMethods.GetNamesFromSeids:
                    return GetNamesFromSEIDs(reader, finished);
                case PlasticMethods.GetSeidFromName:
                    return GetSEIDFromName(reader, finished);
                case PlasticMethods.CreateSecuredPath:
                    return CreateSecuredPath(reader, finished);
                case PlasticMethods.UpdateSecuredPath:
                    return UpdateSecuredPath(reader, finished);
                case PlasticMethods.GetSecuredPaths:
                    return GetSecuredPaths(reader, finished);
                case PlasticMethods.GetSecuredPath:
                    return GetSecuredPath(reader, finished);
                case PlasticMethods.DeleteSecuredPath:
                    return DeleteSecuredPath(reader, finished);
                case PlasticMethods.GetAllSecuredPaths:
                    return GetAllSecuredPaths(reader, finished);
                case PlasticMethods.CreateAccessToken:
                    return CreateAccessToken(reader, finished);
                case PlasticMethods.ListAccessTokens:
                    return ListAccessTokens(reader, finished);
                case PlasticMethods.RevokeAccessToken:
                    return RevokeAccessToken(reader, finished);
                case PlasticMethods.RevealAccessToken:
                    return RevealAccessToken(reader, finished);
                case PlasticMethods.GetLastTreesSecurityModifiedTime:
                    return GetLastTreesSecurityModifiedTime(reader, finished);
                case PlasticMethods.AddSeidsToAccessTokenAllowlist:
                    return AddSeidsToAccessTokenAllowlist(reader, finished);
                case PlasticMethods.RemoveSeidsFromAccessTokenAllowlist:
                    return RemoveSeidsFromAccessTokenAllowlist(reader, finished);
                case PlasticMethods.GetAccessTokenAllowlist:
                    return GetAccessTokenAllowlist(reader, finished);
                // A code with no case gets null rather than an exception; in that case nothing is
                // read from the reader and finished is never notified.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The collaborators are stored as given, with no null checks. A null handler or
        /// organization resolver fails only when a call first uses it, and a null negotiator fails
        /// only on a version 1 GetSEID request.
        /// </summary>
        internal SecurityHandlerStub(
            IServerSecurityHandler handler,
            IGetOrganizationId getOrganizationId,
            INegotiateActiveDirectory negotiateActiveDirectory)
        {
            mSecurityHandler = handler;
            // Begin and End are the first and last cases of the switch in ProcessMessage; adjust
            // them if codes are added at either end.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.SetPermissions;
            mMethodRange.End = PlasticMethods.GetAccessTokenAllowlist;
            mGetOrganizationId = getOrganizationId;
            mNegotiateActiveDirectory = negotiateActiveDirectory;
        }

        /// <summary>
        /// Runs a server-side Active Directory handshake on the connection the request arrived on
        /// and returns the authenticated remote identity name. GetSEID then uses that name in place
        /// of the user sent in the request. The steps are: send one byte, authenticate, then read
        /// one byte from the client. Any exception propagates to GetSEID before finished.Notify()
        /// is reached.
        /// </summary>
        static string NegotiateActiveDirectoryWithTheClient(
            PlasticBinaryReader reader,
            INegotiateActiveDirectory negotiateActiveDirectory)
        {
            // The writer wraps the raw inner stream, not the negotiated stream created below, so
            // the byte 40 goes out unwrapped and ahead of any handshake data.
            PlasticBinaryWriter writer = new PlasticBinaryWriter(reader.GetInnerStream());
            writer.WriteByte(40);
            // Flushing sends the byte before the handshake starts reading, so the client is not
            // left waiting for it while AuthenticateAsServer waits for the client.
            writer.Flush();

            // Passing true for leaveInnerStreamOpen keeps the connection's own stream open when
            // CloseStream runs in the finally block, because GetSEID still has to finish the call
            // after this method returns.
            negotiateActiveDirectory.CreateStream(reader.GetInnerStream(), true);
            try
            {
                // Blocks until the handshake with the client completes. An authentication failure
                // throws here, skips the identity and trailing-byte steps, and still reaches
                // CloseStream.
                negotiateActiveDirectory.AuthenticateAsServer();

                // Read before the trailing byte so the name is available for the error message if
                // that byte does not match.
                string remoteIdentityName = negotiateActiveDirectory.GetRemoteIdentityName();

                // One more byte is read after a successful handshake, and only the exact value 7
                // is accepted. For example, 7 returns the identity name, while 0 or any other
                // value falls through to the exception below, which names that user.
                int sequenceAfterValidation = negotiateActiveDirectory.ReadByte();
                if (sequenceAfterValidation == 7)
                    return remoteIdentityName;

                string message = string.Format(
                    "Received wrong sequence after negotiating the ActiveDirectory validation with the client. User: {0}",
                    remoteIdentityName);
                // A plain Exception is thrown, not a CmException; the finally block still closes
                // the negotiated stream as the exception leaves.
                throw new Exception(message);
            }
            finally
            {
                // Runs on every exit path, success or failure, so the wrapper created by
                // CreateStream is never left open.
                negotiateActiveDirectory.CloseStream();
            }
        }

        /// <summary>
        /// Every handler below follows the same order: fully deserialize the request, call
        /// finished.Notify(), then call the security handler. The notification therefore fires even
        /// when the handler later throws. Here the granted, denied, override-granted and
        /// override-denied values are passed through unchanged, inside the current transaction.
        /// </summary>
        INetworkMessage SetPermissions(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetPermissionsMessage setPermissions = new SetPermissionsMessage();
            setPermissions.Deserialize(reader);

            finished.Notify();

            // The organization id is resolved on each call from the call context's organization
            // through mGetOrganizationId. Every handler method repeats this lookup rather than
            // caching the id, so each call gets the id for its own context.
            mSecurityHandler.SetPermissions(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                setPermissions.ObjInfo,
                setPermissions.SEID,
                setPermissions.PermissionsGranted,
                setPermissions.PermissionsDenied,
                setPermissions.PermissionsOverrideGranted,
                setPermissions.PermissionsOverrideDenied,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // On success an empty VoidMessage is returned; failures reach the caller only as
            // exceptions from the handler.
            return new VoidMessage();
        }

        /// <summary>
        /// Only the object and the SEID are taken from the request; unlike SetPermissions, no
        /// permission values are passed to the handler.
        /// </summary>
        INetworkMessage RemovePermissions(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RemovePermissionsMessage removePermissions = new RemovePermissionsMessage();
            removePermissions.Deserialize(reader);

            finished.Notify();

            mSecurityHandler.RemovePermissions(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                removePermissions.ObjInfo,
                removePermissions.SEID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage CalculateAcl(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CalculateAclMessage calculateAcl = new CalculateAclMessage();
            calculateAcl.Deserialize(reader);

            finished.Notify();

            // The response is created before the handler call because its AclInfo,
            // CalculatedPermissions and IsOwner fields are passed as out arguments and filled
            // directly by the handler, so no copy step follows.
            CalculateAclResponseMessage response = new CalculateAclResponseMessage();

            mSecurityHandler.CalculateAcl(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                calculateAcl.ObjInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName(),
                out response.AclInfo,
                out response.CalculatedPermissions,
                out response.IsOwner);

            return response;
        }

        INetworkMessage RemoveInheritance(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RemoveInheritanceMessage remInheritance = new RemoveInheritanceMessage();
            remInheritance.Deserialize(reader);

            finished.Notify();

            // The request's Copy flag is passed straight to the handler; this stub does not act on
            // it.
            mSecurityHandler.RemoveInheritance(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                remInheritance.ObjInfo,
                remInheritance.Copy,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage AddInheritance(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddInheritanceMessage addInheritance = new AddInheritanceMessage();
            addInheritance.Deserialize(reader);

            finished.Notify();

            // Besides the target object, the handler gets the parent ACL owner object and the
            // ClearPermissions flag from the request, all inside the current transaction.
            mSecurityHandler.AddInheritance(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                addInheritance.ObjInfo,
                addInheritance.ParentAclOwnerObj,
                addInheritance.ClearPermissions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage ReplaceInheritance(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ReplaceInheritanceMessage replaceInheritance = new ReplaceInheritanceMessage();
            replaceInheritance.Deserialize(reader);

            finished.Notify();

            // Three objects from the request are passed: the target, a source and a destination.
            // Their roles are decided by the handler, not here.
            mSecurityHandler.ReplaceInheritance(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                replaceInheritance.ObjInfo,
                replaceInheritance.SrcObjInfo,
                replaceInheritance.DstObjInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage SetOwner(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetOwnerMessage setOwner = new SetOwnerMessage();
            setOwner.Deserialize(reader);

            finished.Notify();

            long response = mSecurityHandler.SetOwner(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                setOwner.ObjInfo,
                setOwner.Owner,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // The long returned by the handler is sent back as-is in an Int64ResponseMessage; the
            // stub attaches no meaning to its value.
            Int64ResponseMessage setOwnerResponse = new Int64ResponseMessage();
            setOwnerResponse.Response = response;

            return setOwnerResponse;
        }

        INetworkMessage GetOwner(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetOwnerMessage getOwner = new GetOwnerMessage();
            getOwner.Deserialize(reader);

            finished.Notify();

            // Although this call only reads, it still passes the current transaction, like the
            // other ACL and owner calls above.
            SEID response = mSecurityHandler.GetOwner(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getOwner.ObjInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            SEIDMessage getOwnerResponse = new SEIDMessage();
            getOwnerResponse.SEID = response;

            return getOwnerResponse;
        }

        /// <summary>
        /// GetSecurityMembers, GetUsers and GetGroups read the same GetSecurityMembersFromPattern
        /// request and answer with the same array message; they differ only in the handler method
        /// they call. None of the three passes a transaction.
        /// </summary>
        INetworkMessage GetSecurityMembers(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern getMembers = new GetSecurityMembersFromPattern();
            getMembers.Deserialize(reader);

            finished.Notify();

            SecurityMember[] response = mSecurityHandler.GetSecurityMembers(
                 mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                 getMembers.Pattern,
                 CmCallContext.Current.GetUser(),
                 CmCallContext.Current.GetMachineName());

            SecurityMemberArrayResponseMessage getMembersResponse = new SecurityMemberArrayResponseMessage();
            getMembersResponse.SecMemberArray = response;

            return getMembersResponse;
        }

        INetworkMessage GetUsers(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern getUsers = new GetSecurityMembersFromPattern();
            getUsers.Deserialize(reader);

            finished.Notify();

            SecurityMember[] response = mSecurityHandler.GetUsers(
                 mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                 getUsers.Pattern,
                 CmCallContext.Current.GetUser(),
                 CmCallContext.Current.GetMachineName());

            SecurityMemberArrayResponseMessage getUsersResponse = new SecurityMemberArrayResponseMessage();
            getUsersResponse.SecMemberArray = response;

            return getUsersResponse;
        }

        /// <summary>
        /// Third variant of the pattern lookup; the returned array goes into the response
        /// unchanged, whatever its length.
        /// </summary>
        INetworkMessage GetGroups(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern getGroups = new GetSecurityMembersFromPattern();
            getGroups.Deserialize(reader);

            finished.Notify();

            SecurityMember[] response = mSecurityHandler.GetGroups(
                 mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                 getGroups.Pattern,
                 CmCallContext.Current.GetUser(),
                 CmCallContext.Current.GetMachineName());

            SecurityMemberArrayResponseMessage getGroupsResponse = new SecurityMemberArrayResponseMessage();
            getGroupsResponse.SecMemberArray = response;

            return getGroupsResponse;
        }

        INetworkMessage GetGroupSecurityMembers(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetGroupSecurityMembers getGroupMembers = new GetGroupSecurityMembers();
            getGroupMembers.Deserialize(reader);

            finished.Notify();

            // SolveGroupMembersRecursively from the request is passed on unchanged, so whether
            // nested groups are expanded is decided by the handler.
            SecurityMember[] response = mSecurityHandler.GetGroupMembers(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getGroupMembers.GroupName,
                getGroupMembers.SolveGroupMembersRecursively,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            SecurityMemberArrayResponseMessage getMembersResponse = new SecurityMemberArrayResponseMessage();
            getMembersResponse.SecMemberArray = response;

            return getMembersResponse;
        }

        INetworkMessage GetSecurityMemberFromName(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMemberFromNameMessage getSecurityMember = new GetSecurityMemberFromNameMessage();
            getSecurityMember.Deserialize(reader);

            finished.Notify();

            SecurityMember response = mSecurityHandler.GetSecurityMemberFromName(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getSecurityMember.Name,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            // Unlike the other member lookups, this one returns a single SecurityMember wrapped in
            // a SecurityMemberResponseMessage rather than an array.
            SecurityMemberResponseMessage response_msg = new SecurityMemberResponseMessage();
            response_msg.SecurityMember = response;

            return response_msg;
        }

        INetworkMessage GetActiveUsers(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The call carries no payload, but a VoidMessage is still deserialized from the reader
            // before Notify, which keeps the same read-then-notify order as the other calls.
            VoidMessage v = new VoidMessage();
            v.Deserialize(reader);

            finished.Notify();

            SEID[] seidList = mSecurityHandler.GetActiveUsers(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SEIDArrayMessage getActiveUsersMsg = new SEIDArrayMessage();
            getActiveUsersMsg.SEIDArray = seidList;

            return getActiveUsersMsg;
        }

        INetworkMessage GetInactiveUsers(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage v = new VoidMessage();
            v.Deserialize(reader);

            finished.Notify();

            // Mirrors GetActiveUsers for the inactive list; the SEID array from the handler is
            // returned unchanged.
            SEID[] seidList = mSecurityHandler.GetInactiveUsers(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SEIDArrayMessage getInactiveUsersMsg = new SEIDArrayMessage();
            getInactiveUsersMsg.SEIDArray = seidList;

            return getInactiveUsersMsg;
        }

        INetworkMessage GetMaxUsersNumber(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage v = new VoidMessage();
            v.Deserialize(reader);

            finished.Notify();

            int response = mSecurityHandler.GetMaxUserNumber(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // The int from the handler is returned in an Int32Message without any check or
            // conversion.
            Int32Message responseMsg = new Int32Message();
            responseMsg.Int32 = response;

            return responseMsg;
        }

        INetworkMessage ActivateUser(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // ActivateUser and DeactivateUser both read a single SEIDMessage and return a
            // VoidMessage; neither runs inside the current transaction, unlike the ACL calls.
            SEIDMessage setActiveUser = new SEIDMessage();
            setActiveUser.Deserialize(reader);

            finished.Notify();

            mSecurityHandler.ActivateUser(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                setActiveUser.SEID,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage IsAdministrator(PlasticBinaryReader reader, IStubReadFinished finished)
        {

            SEIDMessage getIsAdministrator = new SEIDMessage();
            getIsAdministrator.Deserialize(reader);

            finished.Notify();

            // The SEID being asked about comes from the request, while the caller's own user from
            // the call context is passed separately, so the two can be different members.
            bool response = mSecurityHandler.IsAdministrator(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getIsAdministrator.SEID,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage responseMsg = new BoolResponseMessage();
            responseMsg.Response = response;

            return responseMsg;
        }

        INetworkMessage DeactivateUser(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDMessage setDeactivateUser = new SEIDMessage();
            setDeactivateUser.Deserialize(reader);

            finished.Notify();

            mSecurityHandler.DeactivateUser(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                setDeactivateUser.SEID,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage ChangeUserPassword(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ChangeUserPasswordMessage changeUserPasswordMsg = new ChangeUserPasswordMessage();
            changeUserPasswordMsg.Deserialize(reader);

            finished.Notify();

            // Old and new passwords are forwarded exactly as read. The request carries no user, so
            // the only user the handler receives is the caller's, from the call context.
            mSecurityHandler.ChangeUserPassword(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                changeUserPasswordMsg.OldPassword,
                changeUserPasswordMsg.NewPassword,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetOidcSignInUrl(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // GetOidcSignInUrl and GetSamlSignOnInfo both take a single Guid from the request and
            // return the handler's sign-in information object in a matching message type.
            GuidMessage guidMessage = new GuidMessage();
            guidMessage.Deserialize(reader);

            finished.Notify();

            OidcSignInInfo signInInfo = mSecurityHandler.GetOidcSignInUrl(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                guidMessage.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            OidcSignInInfoMessage responseMessage = new OidcSignInInfoMessage();
            responseMessage.SignInInfo = signInInfo;

            return responseMessage;
        }

        INetworkMessage GetSamlSignOnInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage guidMessage = new GuidMessage();
            guidMessage.Deserialize(reader);

            finished.Notify();

            SamlSignOnInfo signOnInfo = mSecurityHandler.GetSamlSignOnInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                guidMessage.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SamlSignOnInfoMessage responseMessage = new SamlSignOnInfoMessage();
            responseMessage.SignOnInfo = signOnInfo;

            return responseMessage;
        }

        /// <summary>
        /// Resolves a user name and password into a SEID. For request Version 1, the user and
        /// password sent in the request are overwritten: the user becomes the identity from the
        /// Active Directory handshake, and the password becomes the static value defined below. Any
        /// other version uses the request's own credentials.
        /// </summary>
        INetworkMessage GetSEID(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSEIDMessage getSeid = new GetSEIDMessage();

            getSeid.Deserialize(reader);

            if (getSeid.Version == 1)
            {
                // The handshake reads and writes on the connection before finished.Notify() is
                // called, so it takes place while this call is still in its reading phase.
                getSeid.User = NegotiateActiveDirectoryWithTheClient(
                    reader,
                    mNegotiateActiveDirectory);

                // Overwrites whatever password the request carried with the static value generated
                // when the class was initialized, so the handler receives the same string for
                // every Version 1 call in this process.
                getSeid.Password = PasswordUsedByGetSeidWithSecureActiveDirectoryToResolveSID;
            }

            finished.Notify();

            // This is the only handler in the stub that checks for a missing call context. It
            // fails with the CmException key CLIENT_CALLCONTEXT_NOTAVAILABLE before the handler is
            // called. The local is used only for this test; the arguments below read
            // CmCallContext.Current again.
            CmCallContext callContext = CmCallContext.Current.Get();
            if (callContext == null)
                throw new CmException("CLIENT_CALLCONTEXT_NOTAVAILABLE");

            // This is also the only call that passes the client's full version from the call
            // context.
            SEID seid = mSecurityHandler.GetSEID(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getSeid.User,
                getSeid.Password,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());

            SEIDMessage response = new SEIDMessage();
            response.SEID = seid;

            return response;
        }

        INetworkMessage GetNameFromSEID(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDMessage message = new SEIDMessage();
            message.Deserialize(reader);

            finished.Notify();

            // Maps one SEID to a name and returns it in a StringMessage; the string is passed on
            // unchecked.
            string response = mSecurityHandler.GetNameFromSEID(
               mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
               message.SEID,
               CmCallContext.Current.GetUser(),
               CmCallContext.Current.GetMachineName());
            StringMessage strResponse = new StringMessage();
            strResponse.Str = response;

            return strResponse;
        }

        INetworkMessage GetNamesFromSEIDs(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDArrayMessage message = new SEIDArrayMessage();
            message.Deserialize(reader);

            finished.Notify();

            // Batch form of GetNameFromSEID: an array of SEIDs goes in and an array of names comes
            // out, and the stub does no length check between the two.
            string[] response = mSecurityHandler.GetNamesFromSEIDs(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.SEIDArray,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            StringArrayResponseMessage stringArrayResponse = new StringArrayResponseMessage();
            stringArrayResponse.Response = response;

            return stringArrayResponse;
        }

        INetworkMessage GetSEIDFromName(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSEIDFromNameMessage message = new GetSEIDFromNameMessage();
            message.Deserialize(reader);

            finished.Notify();

            // The IsGroup flag from the request travels with the name, so the request states
            // whether the name is to be resolved as a group.
            SEID response = mSecurityHandler.GetSEIDFromName(
               mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
               message.Name,
               message.IsGroup,
               CmCallContext.Current.GetUser(),
               CmCallContext.Current.GetMachineName());
            SEIDMessage seidResponse = new SEIDMessage();
            seidResponse.SEID = response;

            return seidResponse;
        }

        INetworkMessage CreateSecuredPath(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateSecuredPathMessage createSecPathMsg = new CreateSecuredPathMessage();
            createSecPathMsg.Deserialize(reader);

            finished.Notify();

            // Every secured-path call carries the repository id and runs in the current
            // transaction. Create takes a path, tag and branch ids, and returns the
            // SecuredPathInfo the handler gives back.
            SecuredPathInfo info = mSecurityHandler.CreateSecuredPath(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                createSecPathMsg.RepId,
                createSecPathMsg.Path,
                createSecPathMsg.Tag,
                createSecPathMsg.BrIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();
            response.SecuredPathInfo = info;

            return response;
        }

        INetworkMessage UpdateSecuredPath(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateSecuredPathMessage updateSecPathMsg = new UpdateSecuredPathMessage();
            updateSecPathMsg.Deserialize(reader);

            finished.Notify();

            // Update addresses an existing secured path by RepId and SecuredPathId and sends only
            // new branch ids; path and tag are not part of this request.
            SecuredPathInfo info = mSecurityHandler.UpdateSecuredPath(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                updateSecPathMsg.RepId,
                updateSecPathMsg.SecuredPathId,
                updateSecPathMsg.BrIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();
            response.SecuredPathInfo = info;

            return response;
        }

        INetworkMessage GetSecuredPaths(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecuredPathsMessage getSecPaths = new GetSecuredPathsMessage();
            getSecPaths.Deserialize(reader);

            finished.Notify();

            // Filters by path, tag and branch ids and returns a list, whereas GetSecuredPath below
            // fetches a single entry by its id.
            IList<SecuredPathInfo> info = mSecurityHandler.GetSecuredPaths(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getSecPaths.RepId,
                getSecPaths.Path,
                getSecPaths.Tag,
                getSecPaths.BrIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();
            response.SecPathInfoList = info;

            return response;
        }

        INetworkMessage GetSecuredPath(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecuredPathMessage getSecPath = new GetSecuredPathMessage();
            getSecPath.Deserialize(reader);

            finished.Notify();

            SecuredPathInfo info = mSecurityHandler.GetSecuredPath(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getSecPath.RepId,
                getSecPath.SecuredPathId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();
            response.SecuredPathInfo = info;

            return response;
        }

        INetworkMessage DeleteSecuredPath(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteSecuredPathMessage delSecPath = new DeleteSecuredPathMessage();
            delSecPath.Deserialize(reader);

            finished.Notify();

            // Returns a VoidMessage; like the other secured-path calls, it runs inside the current
            // transaction.
            mSecurityHandler.DeleteSecuredPath(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                delSecPath.RepId,
                delSecPath.SecuredPathId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetAllSecuredPaths(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAllSecuredPathsMessage getAllSecPaths = new GetAllSecuredPathsMessage();
            getAllSecPaths.Deserialize(reader);

            finished.Notify();

            // Takes only the repository id and returns whatever list of secured paths the handler
            // gives for it.
            IList<SecuredPathInfo> info = mSecurityHandler.GetAllSecuredPaths(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getAllSecPaths.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();
            response.SecPathInfoList = info;

            return response;
        }

        INetworkMessage CreateAccessToken(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateAccessTokenMessage createAccessTokenMsg = new CreateAccessTokenMessage();
            createAccessTokenMsg.Deserialize(reader);

            finished.Notify();

            // Builds a token from the request's description and lifetime, and sends back the
            // returned AccessTokenInfo unchanged. None of the access-token calls passes a
            // transaction.
            AccessTokenInfo info = mSecurityHandler.CreateAccessToken(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                createAccessTokenMsg.Description,
                createAccessTokenMsg.Lifetime,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AccessTokenInfoResponseMessage response = new AccessTokenInfoResponseMessage();
            response.AccessTokenInfo = info;

            return response;
        }

        INetworkMessage ListAccessTokens(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ListAccessTokensMessage listAccessTokensMsg = new ListAccessTokensMessage();
            listAccessTokensMsg.Deserialize(reader);

            finished.Notify();

            // Options from the request are forwarded as-is, and the handler's
            // List<AccessTokenInfo> goes straight into the response.
            List<AccessTokenInfo> info = mSecurityHandler.ListAccessTokens(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                listAccessTokensMsg.Options,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AccessTokenInfoListResponseMessage response = new AccessTokenInfoListResponseMessage();
            response.AccessTokenInfoList = info;

            return response;
        }

        INetworkMessage RevealAccessToken(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage accessTokenIdMessage = new GuidMessage();
            accessTokenIdMessage.Deserialize(reader);

            finished.Notify();

            // The token is identified by a Guid, and the answer is the SEID the handler returns
            // for it, wrapped in an SEIDMessage.
            SEID accessTokenOwner = mSecurityHandler.RevealAccessToken(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                accessTokenIdMessage.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SEIDMessage response = new SEIDMessage();
            response.SEID = accessTokenOwner;
            return response;
        }

        INetworkMessage AddSeidsToAccessTokenAllowlist(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDArrayMessage SeidArrayMessage = new SEIDArrayMessage();
            SeidArrayMessage.Deserialize(reader);

            finished.Notify();

            // The received SEID array is copied into a new List<SEID> because the handler takes a
            // list. If the array were null, the List constructor would throw
            // ArgumentNullException, and that would happen after Notify.
            mSecurityHandler.AddSeidsToAccessTokenAllowlist(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                new List<SEID>(SeidArrayMessage.SEIDArray),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage response = new VoidMessage();
            return response;
        }

        INetworkMessage RemoveSeidsFromAccessTokenAllowlist(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDArrayMessage SeidArrayMessage = new SEIDArrayMessage();
            SeidArrayMessage.Deserialize(reader);

            finished.Notify();

            // Uses the same request type and array-to-list copy as the add call, but calls the
            // removal method on the handler.
            mSecurityHandler.RemoveSeidsFromAccessTokenAllowlist(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                new List<SEID>(SeidArrayMessage.SEIDArray),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage response = new VoidMessage();
            return response;
        }

        INetworkMessage GetAccessTokenAllowlist(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage v = new VoidMessage();
            v.Deserialize(reader);

            finished.Notify();

            List<Codice.CM.Common.SEID> seidList = mSecurityHandler.GetAccessTokenAllowlist(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SEIDArrayMessage getActiveUsersMsg = new SEIDArrayMessage();
            // This is the reverse of the add and remove calls: the handler's List<SEID> becomes an
            // array with ToArray because SEIDArrayMessage carries an array. An empty list gives an
            // empty array.
            getActiveUsersMsg.SEIDArray = seidList.ToArray();

            return getActiveUsersMsg;
        }

        INetworkMessage RevokeAccessToken(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage accessTokenIdMessage = new GuidMessage();
            accessTokenIdMessage.Deserialize(reader);

            finished.Notify();

            // The token is identified only by its Guid, and a VoidMessage is returned once the
            // handler call completes.
            mSecurityHandler.RevokeAccessToken(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                accessTokenIdMessage.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage voidMsg = new VoidMessage();
            return voidMsg;
        }

        INetworkMessage GetLastTreesSecurityModifiedTime(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastTreesSecurityModifiedTimeMessage getLastTreesSecurityModifiedTimeMsg =
                new GetLastTreesSecurityModifiedTimeMessage();
            getLastTreesSecurityModifiedTimeMsg.Deserialize(reader);

            finished.Notify();

            // The handler's long for the given repository is returned in an Int64ResponseMessage
            // without any interpretation or conversion.
            long response = mSecurityHandler.GetLastTreesSecurityModifiedTime(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                getLastTreesSecurityModifiedTimeMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            Int64ResponseMessage responseMsg = new Int64ResponseMessage();
            responseMsg.Response = response;

            return responseMsg;
        }

        /// <summary>
        /// Generated once per process when the class is initialized, so it differs between server
        /// runs but stays the same for every Version 1 GetSEID call within one run. Being public,
        /// it can be read by code outside this class.
        /// </summary>
        public static readonly string PasswordUsedByGetSeidWithSecureActiveDirectoryToResolveSID =
            Guid.NewGuid().ToString();

        /// <summary>
        /// Target of every call; each private handler method forwards to exactly one of its
        /// members.
        /// </summary>
        readonly IServerSecurityHandler mSecurityHandler;
        /// <summary>
        /// Set once in the constructor and consulted by Handles on each dispatch question.
        /// </summary>
        readonly MethodRange mMethodRange;
        /// <summary>
        /// Turns the organization from the call context into the id passed as the first argument to
        /// every handler method.
        /// </summary>
        readonly IGetOrganizationId mGetOrganizationId;
        /// <summary>
        /// Used only by GetSEID for Version 1 requests; no other call touches it.
        /// </summary>
        readonly INegotiateActiveDirectory mNegotiateActiveDirectory;

        /// <summary>
        /// Abstracts the server side of an authenticated stream.
        /// NegotiateActiveDirectoryWithTheClient calls it in this order: CreateStream,
        /// AuthenticateAsServer, GetRemoteIdentityName, ReadByte, CloseStream.
        /// </summary>
        public interface INegotiateActiveDirectory
        {
            /// <summary>
            /// Wraps the given connection stream; the flag says whether closing the wrapper should
            /// leave the inner stream open.
            /// </summary>
            void CreateStream(Stream innerStream, bool leaveInnerStreamOpen);

            /// <summary>
            /// Performs the server half of the handshake on the stream set up by CreateStream.
            /// </summary>
            void AuthenticateAsServer();

            /// <summary>
            /// In this class it is called only after AuthenticateAsServer has returned without
            /// throwing.
            /// </summary>
            string GetRemoteIdentityName();

            /// <summary>
            /// Returns one byte as an int, which the caller compares with 7.
            /// </summary>
            int ReadByte();

            /// <summary>
            /// Called from a finally block, so it runs after both successful and failed handshakes.
            /// </summary>
            void CloseStream();
        }
    }
}
