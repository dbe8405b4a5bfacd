/*
 * Forwards security-handler calls to a remote server; nothing is evaluated locally. Each method
 * builds a request message from its arguments and creates an empty response message of the
 * matching type. It passes both, with a method identifier and the target server, to the shared
 * invoker, then reads its result from the response the invoker has filled. The server and invoker
 * are set once in the constructor and never reassigned, so one instance always talks to one server
 * through one invoker. A few methods change the request version or catch method-lookup and version
 * errors, either falling back to simpler calls or raising a message-keyed exception that names the
 * server's original URL.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Implements two contracts: the security handler, with one round trip per member, and the
    /// proxy contract, whose only member returns the invoker given at construction.
    /// </summary>
    public class SecurityHandlerProxy : ISecurityHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Stores the target server and the invoker used for every round trip; neither argument is
        /// checked here, so both are taken as given until the first call uses them.
        /// </summary>
        public SecurityHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod
        ) {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The protocol has no method to check one permission.
        /// </summary>
        bool ISecurityHandler.CheckPermission(ObjectInfo obj, SEID seid, Permissions permissions)
        {
            // Fails at once without building a message or contacting the server, so no round trip
            // ever happens for this member.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends all four permission sets for the object and security identity in a single request;
        /// the client neither merges nor validates them, and the combination the server receives is
        /// exactly what the caller passed.
        /// </summary>
        void ISecurityHandler.SetPermissions(Codice.CM.Common.ObjectInfo obj,
            Codice.CM.Common.SEID seid,
            Codice.CM.Common.Permissions granted,
            Codice.CM.Common.Permissions denied,
            Codice.CM.Common.Permissions overrideGranted,
            Codice.CM.Common.Permissions overrideDenied)
        {
            PlasticPipe.PlasticProtocol.Messages.SetPermissionsMessage request = new PlasticPipe.PlasticProtocol.Messages.SetPermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;
            request.PermissionsGranted = granted;
            request.PermissionsDenied = denied;
            request.PermissionsOverrideGranted = overrideGranted;
            request.PermissionsOverrideDenied = overrideDenied;

            // Nothing is read back from the void response; a normal return only means the invoker
            // raised no exception, and any failure reaches the caller as the invoker's exception.
            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.SetPermissions, request, response);

            return;
        }

        /// <summary>
        /// Names the entry to remove only by object and security identity; unlike SetPermissions,
        /// no permission flags are sent.
        /// </summary>
        void ISecurityHandler.RemovePermissions(Codice.CM.Common.ObjectInfo obj,
            Codice.CM.Common.SEID seid)
        {
            PlasticPipe.PlasticProtocol.Messages.RemovePermissionsMessage request = new PlasticPipe.PlasticProtocol.Messages.RemovePermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.RemovePermissions, request, response);

            return;
        }

        /// <summary>
        /// Returns three values through out parameters, all taken from one response after a single
        /// round trip; if the invoker throws, the exception propagates and none of the out values
        /// reaches the caller.
        /// </summary>
        void ISecurityHandler.CalculateAcl(Codice.CM.Common.ObjectInfo obj,
            out Codice.CM.Common.AclInfo aclInfo,
            out Codice.CM.Common.AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            PlasticPipe.PlasticProtocol.Messages.CalculateAclMessage request = new PlasticPipe.PlasticProtocol.Messages.CalculateAclMessage();
            request.ObjInfo = obj;

            PlasticPipe.PlasticProtocol.Messages.CalculateAclResponseMessage response = new PlasticPipe.PlasticProtocol.Messages.CalculateAclResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.CalculateAcl, request, response);

            // These reads must come after Invoke returns, because the invoker fills the response
            // object; read any earlier, they would only see what a newly constructed message
            // holds.
            aclInfo = response.AclInfo;
            calculatedPermissions = response.CalculatedPermissions;
            bIsOwner = response.IsOwner;

            return;
        }

        /// <summary>
        /// The copy flag is forwarded unchanged; what happens to the object's existing entries when
        /// inheritance is removed is decided on the server, not here.
        /// </summary>
        void ISecurityHandler.RemoveInheritance(Codice.CM.Common.ObjectInfo obj,
            bool bCopy)
        {
            PlasticPipe.PlasticProtocol.Messages.RemoveInheritanceMessage request = new PlasticPipe.PlasticProtocol.Messages.RemoveInheritanceMessage();
            request.ObjInfo = obj;
            request.Copy = bCopy;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.RemoveInheritance, request, response);

            return;
        }

        /// <summary>
        /// Sends the object, the object whose ACL becomes its parent, and the flag for clearing
        /// permissions together, so the server receives the whole change in one request.
        /// </summary>
        void ISecurityHandler.AddInheritance(Codice.CM.Common.ObjectInfo obj,
            Codice.CM.Common.ObjectInfo parentAclOwnerObj,
            bool bClearPermissions)
        {
            PlasticPipe.PlasticProtocol.Messages.AddInheritanceMessage request = new PlasticPipe.PlasticProtocol.Messages.AddInheritanceMessage();
            request.ObjInfo = obj;
            request.ParentAclOwnerObj = parentAclOwnerObj;
            request.ClearPermissions = bClearPermissions;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.AddInheritance, request, response);

            return;
        }

        /// <summary>
        /// Carries three objects in one message: the object being changed plus a source and a
        /// destination object, all passed through without checks.
        /// </summary>
        void ISecurityHandler.ReplaceInheritance(Codice.CM.Common.ObjectInfo obj,
            Codice.CM.Common.ObjectInfo srcObj,
            Codice.CM.Common.ObjectInfo dstObj)
        {
            PlasticPipe.PlasticProtocol.Messages.ReplaceInheritanceMessage request = new PlasticPipe.PlasticProtocol.Messages.ReplaceInheritanceMessage();
            request.ObjInfo = obj;
            request.SrcObjInfo = srcObj;
            request.DstObjInfo = dstObj;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ReplaceInheritance, request, response);

            return;
        }

/// <summary>
/// Sentinel credential checked by GetSEID; when it is passed as both user and password, a different
/// request form is sent instead of the strings themselves. Because the field is public and const,
/// its value is compiled into calling code, so changing it means rebuilding those callers.
/// </summary>
public const string GetSeidForActiveDirectoryKey = "GetSeidForActiveDirectoryKey00404010101";

/// <summary>
/// Returns the 64-bit value from the server's response as it is; the client neither interprets nor
/// checks it.
/// </summary>
long ISecurityHandler.SetOwner(Codice.CM.Common.ObjectInfo obj,
Codice.CM.Common.SEID owner)
{
    // The message carries the object and the new owner's security identity and nothing else.
    PlasticPipe.PlasticProtocol.Messages.SetOwnerMessage request =
        new PlasticPipe.PlasticProtocol.Messages.SetOwnerMessage();

    request.ObjInfo = obj;
    request.Owner = owner;

    PlasticPipe.PlasticProtocol.Messages.Int64ResponseMessage response =
        new PlasticPipe.PlasticProtocol.Messages.Int64ResponseMessage();

    mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.SetOwner, request, response);

    return response.Response;
}

/// <summary>
/// Returns the owner's security identity exactly as the server put it in the SEID response message.
/// </summary>
Codice.CM.Common.SEID ISecurityHandler.GetOwner(Codice.CM.Common.ObjectInfo obj
)
{
    PlasticPipe.PlasticProtocol.Messages.GetOwnerMessage request =
        new PlasticPipe.PlasticProtocol.Messages.GetOwnerMessage();

    request.ObjInfo = obj;

    PlasticPipe.PlasticProtocol.Messages.SEIDMessage response =
        new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

    mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetOwner, request, response);

    return response.SEID;
}

        /// <summary>
        /// GetSecurityMembers, GetUsers and GetGroups send the same request and response types
        /// holding only the pattern; just the method identifier differs, so the server alone
        /// decides which kinds of member match.
        /// </summary>
        Codice.CM.Common.SecurityMember[] ISecurityHandler.GetSecurityMembers(string pattern)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSecurityMembersFromPattern request =
                new PlasticPipe.PlasticProtocol.Messages.GetSecurityMembersFromPattern();

            request.Pattern = pattern;

            PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSecurityMembers, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// Same message shapes as GetSecurityMembers; only the GetUsers identifier passed to Invoke
        /// changes which server method answers.
        /// </summary>
        Codice.CM.Common.SecurityMember[] ISecurityHandler.GetUsers(string pattern)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSecurityMembersFromPattern request =
                new PlasticPipe.PlasticProtocol.Messages.GetSecurityMembersFromPattern();

            request.Pattern = pattern;

            PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetUsers, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// Same message shapes as GetSecurityMembers; the GetGroups identifier selects the server
        /// method.
        /// </summary>
        Codice.CM.Common.SecurityMember[] ISecurityHandler.GetGroups(string pattern)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSecurityMembersFromPattern request =
                new PlasticPipe.PlasticProtocol.Messages.GetSecurityMembersFromPattern();

            request.Pattern = pattern;

            PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetGroups, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// The recursion flag is only passed on; the client never expands nested groups itself, so
        /// the server's answer is returned unchanged whichever value is sent.
        /// </summary>
        Codice.CM.Common.SecurityMember[] ISecurityHandler.GetGroupMembers(string name, bool solveGroupMembersRecursively)
        {
            PlasticPipe.PlasticProtocol.Messages.GetGroupSecurityMembers request =
                new PlasticPipe.PlasticProtocol.Messages.GetGroupSecurityMembers();

            request.GroupName = name;
            request.SolveGroupMembersRecursively = solveGroupMembersRecursively;

            PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetGroupSecurityMembers, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// Looks up one member by name and returns the single member object from the response, with
        /// no client-side matching.
        /// </summary>
        Codice.CM.Common.SecurityMember ISecurityHandler.GetSecurityMemberFromName(string name)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSecurityMemberFromNameMessage request =
                new PlasticPipe.PlasticProtocol.Messages.GetSecurityMemberFromNameMessage();

            request.Name = name;

            PlasticPipe.PlasticProtocol.Messages.SecurityMemberResponseMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SecurityMemberResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSecurityMemberFromName, request, response);

            return response.SecurityMember;
        }

        /// <summary>
        /// No input is needed, so an empty void message serves as the request; the result is the
        /// SEID array exactly as the server sent it.
        /// </summary>
        Codice.CM.Common.SEID[] ISecurityHandler.GetActiveUsers()
        {
            PlasticPipe.PlasticProtocol.Messages.VoidMessage request = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage response = new PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetActiveUsers, request, response);

            return response.SEIDArray;
        }

        /// <summary>
        /// Same shape as GetActiveUsers; only the method identifier differs.
        /// </summary>
        Codice.CM.Common.SEID[] ISecurityHandler.GetInactiveUsers()
        {
            PlasticPipe.PlasticProtocol.Messages.VoidMessage request = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage response = new PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetInactiveUsers, request, response);

            return response.SEIDArray;
        }

        /// <summary>
        /// The interface member and the protocol identifier are spelled differently; the identifier
        /// passed to Invoke is what selects the server method.
        /// </summary>
        int ISecurityHandler.GetMaxUserNumber()
        {
            PlasticPipe.PlasticProtocol.Messages.VoidMessage request = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            PlasticPipe.PlasticProtocol.Messages.Int32Message response = new PlasticPipe.PlasticProtocol.Messages.Int32Message();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetMaxUsersNumber, request, response);

            return response.Int32;
        }

        void ISecurityHandler.ActivateUser(Codice.CM.Common.SEID seid)
        {
            // SEIDMessage serves here as a request, while other methods use it as a response, so
            // its single SEID field carries data in both directions.
            PlasticPipe.PlasticProtocol.Messages.SEIDMessage request =
                new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

            request.SEID = seid;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response =
                new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ActivateUser, request, response);

            return;
        }

        /// <summary>
        /// Reuses SEIDMessage as the request and reads the answer from a boolean response message.
        /// </summary>
        bool ISecurityHandler.IsAdministrator(Codice.CM.Common.SEID seid)
        {
            PlasticPipe.PlasticProtocol.Messages.SEIDMessage request =
                new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

            request.SEID = seid;

            PlasticPipe.PlasticProtocol.Messages.BoolResponseMessage response =
                new PlasticPipe.PlasticProtocol.Messages.BoolResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.IsAdministrator, request, response);

            return response.Response;
        }

        /// <summary>
        /// Mirrors ActivateUser, using the same request and response types with a different method
        /// identifier.
        /// </summary>
        void ISecurityHandler.DeactivateUser(Codice.CM.Common.SEID seid)
        {
            PlasticPipe.PlasticProtocol.Messages.SEIDMessage request =
                new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

            request.SEID = seid;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response =
                new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.DeactivateUser, request, response);

            return;
        }

        /// <summary>
        /// Only the old and new passwords are sent; no user name or security identity is part of
        /// the request.
        /// </summary>
        void ISecurityHandler.ChangeUserPassword(string oldPassword, string newPassword)
        {
            PlasticPipe.PlasticProtocol.Messages.ChangeUserPasswordMessage request = new PlasticPipe.PlasticProtocol.Messages.ChangeUserPasswordMessage();

            request.OldPassword = oldPassword;
            request.NewPassword = newPassword;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ChangeUserPassword, request, response);

            return;
        }

        /// <summary>
        /// The caller's Guid travels in a GuidMessage. The same request type is also used by
        /// GetSamlSignOnInfo, RevealAccessToken and RevokeAccessToken, which differ only in the
        /// identifier and the response type.
        /// </summary>
        Codice.CM.Common.OidcSignInInfo ISecurityHandler.GetOidcSignInUrl(Guid state)
        {
            PlasticPipe.PlasticProtocol.Messages.GuidMessage request = new PlasticPipe.PlasticProtocol.Messages.GuidMessage();

            request.Guid = state;

            PlasticPipe.PlasticProtocol.Messages.OidcSignInInfoMessage response = new PlasticPipe.PlasticProtocol.Messages.OidcSignInInfoMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetOidcSignInUrl, request, response);

            return response.SignInInfo;
        }

        /// <summary>
        /// Same request shape as GetOidcSignInUrl, paired with a SAML-specific response message.
        /// </summary>
        Codice.CM.Common.SamlSignOnInfo ISecurityHandler.GetSamlSignOnInfo(Guid id)
        {
            PlasticPipe.PlasticProtocol.Messages.GuidMessage request = new PlasticPipe.PlasticProtocol.Messages.GuidMessage();

            request.Guid = id;

            PlasticPipe.PlasticProtocol.Messages.SamlSignOnInfoMessage response = new PlasticPipe.PlasticProtocol.Messages.SamlSignOnInfoMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSamlSignOnInfo, request, response);

            return response.SignOnInfo;
        }

        /// <summary>
        /// Chooses between two request shapes. Normally the user and password are sent as given,
        /// with the request version left at its default. Only when both arguments equal the
        /// sentinel constant are empty credentials sent with version 1. For example,
        /// GetSEID("user1", "pw1") sends those two strings, while passing the constant twice sends
        /// two empty strings.
        /// </summary>
        Codice.CM.Common.SEID ISecurityHandler.GetSEID(string user, string password)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSEIDMessage request =
                new PlasticPipe.PlasticProtocol.Messages.GetSEIDMessage();

            // Version 1 is active directory.
            if (user == GetSeidForActiveDirectoryKey && password == GetSeidForActiveDirectoryKey)
            {
                // Credentials are blanked in this branch, so the sentinel value itself is not sent
                // in the request.
                request.User = string.Empty;
                request.Password = string.Empty;
                request.Version = 1;
            }
            else
            {
                // A call where only one argument equals the sentinel also lands here and sends
                // both strings verbatim, version untouched.
                request.User = user;
                request.Password = password;
            }

            PlasticPipe.PlasticProtocol.Messages.SEIDMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSeid, request, response);

            return response.SEID;
        }

        /// <summary>
        /// Reverse of GetSEIDFromName for a single identity: sends the SEID and returns the string
        /// from the response.
        /// </summary>
        string ISecurityHandler.GetNameFromSEID(Codice.CM.Common.SEID seid)
        {
            PlasticPipe.PlasticProtocol.Messages.SEIDMessage request =
                new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

            request.SEID = seid;

            PlasticPipe.PlasticProtocol.Messages.StringMessage response =
                new PlasticPipe.PlasticProtocol.Messages.StringMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetNameFromSeid, request, response);

            return response.Str;
        }

        /// <summary>
        /// Tries one batched call first. If the server reports that the method does not exist, it
        /// falls back to one GetNameFromSEID round trip per SEID. Other exceptions from the batched
        /// call propagate unchanged. For three SEIDs on such a server, the failed batch attempt is
        /// followed by three more round trips.
        /// </summary>
        string[] ISecurityHandler.GetNamesFromSEIDs(Codice.CM.Common.SEID[] seids)
        {
            try
            {
                PlasticPipe.PlasticProtocol.Messages.GetNamesFromSEIDsMessage request =
                    new PlasticPipe.PlasticProtocol.Messages.GetNamesFromSEIDsMessage();

                request.SEIDArray = seids;

                PlasticPipe.PlasticProtocol.Messages.StringArrayResponseMessage response =
                    new PlasticPipe.PlasticProtocol.Messages.StringArrayResponseMessage();

                mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetNamesFromSeids, request, response);

                return response.Response;
            }
            catch (MethodVersion.MethodNotFoundException)
            {
                // Query the server for each item in the array individually
                string[] nameArray = new string[seids.Length];
                // Index i of the result matches index i of the input, so callers can pair names
                // with SEIDs by position in either path.
                for (int i = 0; i < seids.Length; ++i)
                {
                    // The cast is needed because the member is implemented explicitly and cannot
                    // be called on this directly; an exception on any element ends the fallback
                    // and discards the names gathered so far.
                    nameArray[i] = ((ISecurityHandler)this).GetNameFromSEID(seids[i]);
                }

                return nameArray;
            }
        }

        /// <summary>
        /// The group flag goes to the server with the name, so the same name can resolve
        /// differently depending on whether a group or a user is asked for.
        /// </summary>
        Codice.CM.Common.SEID ISecurityHandler.GetSEIDFromName(string name, bool bIsGroup)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSEIDFromNameMessage request =
                new PlasticPipe.PlasticProtocol.Messages.GetSEIDFromNameMessage();

            request.Name = name;
            request.IsGroup = bIsGroup;

            PlasticPipe.PlasticProtocol.Messages.SEIDMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSeidFromName, request, response);

            return response.SEID;
        }

        /// <summary>
        /// Forwards repository, path, tag and branch ids without checks and returns the secured
        /// path record the server sends back.
        /// </summary>
        Codice.CM.Common.SecuredPathInfo ISecurityHandler.CreateSecuredPath(Codice.CM.Common.RepId repId, string path, string tag, long[] brIds)
        {
            PlasticPipe.PlasticProtocol.Messages.CreateSecuredPathMessage request = new PlasticPipe.PlasticProtocol.Messages.CreateSecuredPathMessage();

            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoResponseMessage response = new PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.CreateSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// Identifies the secured path by its id within the repository and sends the new branch id
        /// array along with it.
        /// </summary>
        Codice.CM.Common.SecuredPathInfo ISecurityHandler.UpdateSecuredPath(Codice.CM.Common.RepId repId, long secPathId, long[] brIds)
        {
            PlasticPipe.PlasticProtocol.Messages.UpdateSecuredPathMessage request = new PlasticPipe.PlasticProtocol.Messages.UpdateSecuredPathMessage();

            request.RepId = repId;
            request.SecuredPathId = secPathId;
            request.BrIds = brIds;

            PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoResponseMessage response = new PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.UpdateSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// Takes the same four inputs as CreateSecuredPath but returns the list from the response
        /// rather than a single record.
        /// </summary>
        IList<Codice.CM.Common.SecuredPathInfo> ISecurityHandler.GetSecuredPaths(Codice.CM.Common.RepId repId, string path, string tag, long[] brIds)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSecuredPathsMessage request = new PlasticPipe.PlasticProtocol.Messages.GetSecuredPathsMessage();

            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoListResponseMessage response = new PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSecuredPaths, request, response);

            return response.SecPathInfoList;
        }

        /// <summary>
        /// Fetches one secured path by repository and id; the record returned is whatever the
        /// response holds.
        /// </summary>
        Codice.CM.Common.SecuredPathInfo ISecurityHandler.GetSecuredPath(Codice.CM.Common.RepId repId, long secPathId)
        {
            PlasticPipe.PlasticProtocol.Messages.GetSecuredPathMessage request = new PlasticPipe.PlasticProtocol.Messages.GetSecuredPathMessage();

            request.RepId = repId;
            request.SecuredPathId = secPathId;

            PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoResponseMessage response = new PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// Uses the same repository-and-id pair as GetSecuredPath, with a void response.
        /// </summary>
        void ISecurityHandler.DeleteSecuredPath(Codice.CM.Common.RepId repId, long secPathId)
        {
            PlasticPipe.PlasticProtocol.Messages.DeleteSecuredPathMessage request = new PlasticPipe.PlasticProtocol.Messages.DeleteSecuredPathMessage();

            request.RepId = repId;
            request.SecuredPathId = secPathId;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.DeleteSecuredPath, request, response);

            return;
        }

        /// <summary>
        /// Needs only the repository, and returns the same list response type as GetSecuredPaths.
        /// </summary>
        IList<Codice.CM.Common.SecuredPathInfo> ISecurityHandler.GetAllSecuredPaths(Codice.CM.Common.RepId repId)
        {
            PlasticPipe.PlasticProtocol.Messages.GetAllSecuredPathsMessage request = new PlasticPipe.PlasticProtocol.Messages.GetAllSecuredPathsMessage();

            request.RepId = repId;

            PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoListResponseMessage response = new PlasticPipe.PlasticProtocol.Messages.SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetAllSecuredPaths, request, response);

            return response.SecPathInfoList;
        }

        /// <summary>
        /// Without a lifetime the request version is forced to 0; with one, the message keeps
        /// whatever version it starts with. So a null lifetime sends version 0, while a lifetime of
        /// 30 days sends the default version.
        /// </summary>
        Codice.CM.Common.AccessTokenInfo ISecurityHandler.CreateAccessToken(string description, TimeSpan? lifetime)
        {
            PlasticPipe.PlasticProtocol.Messages.CreateAccessTokenMessage request = new PlasticPipe.PlasticProtocol.Messages.CreateAccessTokenMessage();

            request.Description = description;
            request.Lifetime = lifetime;
            if (!request.Lifetime.HasValue) request.Version = 0;

            PlasticPipe.PlasticProtocol.Messages.AccessTokenInfoResponseMessage response = new PlasticPipe.PlasticProtocol.Messages.AccessTokenInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.CreateAccessToken, request, response);

            return response.AccessTokenInfo;
        }

        /// <summary>
        /// Version 0 is requested only for OnlyCurrentUser; every other option keeps the message's
        /// default version. If the server rejects the version, the catch below decides whether to
        /// translate the error or rethrow it.
        /// </summary>
        List<Codice.CM.Common.AccessTokenInfo> ISecurityHandler.ListAccessTokens(ListAccessTokensOptions options)
        {
            PlasticPipe.PlasticProtocol.Messages.ListAccessTokensMessage request = new PlasticPipe.PlasticProtocol.Messages.ListAccessTokensMessage();

            request.Options = options;
            if (options == ListAccessTokensOptions.OnlyCurrentUser) request.Version = 0;

            PlasticPipe.PlasticProtocol.Messages.AccessTokenInfoListResponseMessage response =
                new PlasticPipe.PlasticProtocol.Messages.AccessTokenInfoListResponseMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ListAccessTokens, request, response);
            }
            catch (MethodVersion.MethodVersionNotSupportedException e)
            {
                // A reported maximum of 0 becomes a CmException with a message key and the
                // server's original URL, keeping the original as inner exception. Any other
                // version error is rethrown by the bare throw, which keeps its stack trace.
                if (e.MaxVersionSupported == 0)
                {
                    throw new Codice.CM.Common.CmException(
                        e, "ACCESS_TOKENS_ADMIN_LISTALL_NOT_SUPPORTED_BY_SERVER", this.mServer.OriginalUrl);
                }

                throw;
            }

            return response.AccessTokenInfoList;
        }

        /// <summary>
        /// Sends the token id and returns the security identity from the response.
        /// </summary>
        Codice.CM.Common.SEID ISecurityHandler.RevealAccessToken(Guid accessTokenId)
        {
            PlasticPipe.PlasticProtocol.Messages.GuidMessage request = new PlasticPipe.PlasticProtocol.Messages.GuidMessage();

            request.Guid = accessTokenId;

            PlasticPipe.PlasticProtocol.Messages.SEIDMessage response = new PlasticPipe.PlasticProtocol.Messages.SEIDMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.RevealAccessToken, request, response);

            return response.SEID;
        }

        /// <summary>
        /// Same Guid request as RevealAccessToken, but nothing is read back.
        /// </summary>
        void ISecurityHandler.RevokeAccessToken(Guid accessTokenId)
        {
            PlasticPipe.PlasticProtocol.Messages.GuidMessage request = new PlasticPipe.PlasticProtocol.Messages.GuidMessage();

            request.Guid = accessTokenId;

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.RevokeAccessToken, request, response);

            return;
        }

        /// <summary>
        /// Copies the list into an array for the message, so a null list throws before any request
        /// is sent. If the server lacks the method, the lookup error becomes a CmException carrying
        /// the server's original URL.
        /// </summary>
        void ISecurityHandler.AddSeidsToAccessTokenAllowlist(List<Codice.CM.Common.SEID> seids)
        {
            PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage request = new PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage();

            request.SEIDArray = seids.ToArray();

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response =
                new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.AddSeidsToAccessTokenAllowlist, request, response);
            }
            catch (MethodVersion.MethodNotFoundException e)
            {
                throw new Codice.CM.Common.CmException(
                    e, "ACCESS_TOKENS_ADMIN_ALLOWLIST_NOT_SUPPORTED_BY_SERVER", this.mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Same message types and error translation as the add call; only the method identifier
        /// differs, and both use the same message key.
        /// </summary>
        void ISecurityHandler.RemoveSeidsFromAccessTokenAllowlist(List<Codice.CM.Common.SEID> seids)
        {
            PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage request = new PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage();

            request.SEIDArray = seids.ToArray();

            PlasticPipe.PlasticProtocol.Messages.VoidMessage response =
                new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.RemoveSeidsFromAccessTokenAllowlist, request, response);
            }
            catch (MethodVersion.MethodNotFoundException e)
            {
                throw new Codice.CM.Common.CmException(
                    e, "ACCESS_TOKENS_ADMIN_ALLOWLIST_NOT_SUPPORTED_BY_SERVER", this.mServer.OriginalUrl);
            }
        }

        /// <summary>
        /// Builds a new List from the response array, so the caller can change the result without
        /// touching the message. The List constructor throws ArgumentNullException if that array is
        /// null.
        /// </summary>
        List<Codice.CM.Common.SEID> ISecurityHandler.GetAccessTokenAllowlist()
        {
            PlasticPipe.PlasticProtocol.Messages.VoidMessage request = new PlasticPipe.PlasticProtocol.Messages.VoidMessage();

            PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage response =
                new PlasticPipe.PlasticProtocol.Messages.SEIDArrayMessage();

            try
            {
                mInvokeMethod.Invoke(mServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetAccessTokenAllowlist, request, response);
            }
            catch (MethodVersion.MethodNotFoundException e)
            {
                // Same message key as the add and remove calls, so all three allowlist operations
                // report an unsupported server the same way.
                throw new Codice.CM.Common.CmException(
                    e, "ACCESS_TOKENS_ADMIN_ALLOWLIST_NOT_SUPPORTED_BY_SERVER", this.mServer.OriginalUrl);
            }

            return new List<Codice.CM.Common.SEID>(response.SEIDArray);
        }

/// <summary>
/// Returns the 64-bit value from the response as it is; the client gives it no unit or meaning.
/// </summary>
long ISecurityHandler.GetLastTreesSecurityModifiedTime(Codice.CM.Common.RepId repId)
{
    PlasticPipe.PlasticProtocol.Messages.GetLastTreesSecurityModifiedTimeMessage request =
        new PlasticPipe.PlasticProtocol.Messages.GetLastTreesSecurityModifiedTimeMessage();

    request.RepId = repId;

    PlasticPipe.PlasticProtocol.Messages.Int64ResponseMessage response =
        new PlasticPipe.PlasticProtocol.Messages.Int64ResponseMessage();

    mInvokeMethod.Invoke(mServer,
        PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetLastTreesSecurityModifiedTime, request, response);

    return response.Response;
}

        /// <summary>
        /// Returns the invoker given to the constructor, the same object every method here uses for
        /// its round trips.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Target of every Invoke call; its OriginalUrl is also the value quoted in the
        /// CmExceptions raised above.
        /// </summary>
        readonly PlasticServer mServer;
        /// <summary>
        /// Performs the actual round trips: each method hands it a fresh response object and reads
        /// that object only after the call returns.
        /// </summary>
        readonly IInvokeMethod mInvokeMethod;
    }
}
