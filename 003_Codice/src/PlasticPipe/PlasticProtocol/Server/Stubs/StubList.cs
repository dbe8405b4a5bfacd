/*
 * Builds the server's registry of protocol stubs: RegisterHandler wraps each named handler in the
 * matching stub and appends it to a list, and FindStub later picks the stub for an incoming method
 * by scanning that list in registration order. The Active Directory negotiator is shared state
 * that is read only when the security handler is registered. SetNegotiateActiveDirectory therefore
 * has to run before that registration for the security stub to receive it.
 */
using System.Collections.Generic;

using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.PlasticProtocol.Messages;

using Codice.Accelerator.Interfaces;
using Codice.CM.Interfaces;

using Codice.LogWrapper;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    public class StubList : ConnectionFromClient.IStubList
    {
        public void RegisterHandler(
            string name, object handler, IGetOrganizationId getOrganizationId)
        {
            // Names with no case here are ignored, so a misspelled name registers nothing and its
            // methods later find no stub. Registering the same name twice appends a second stub
            // that FindStub never reaches, because the first one already claims the same methods.
            switch (name)
            {
                case "RepositoryHandler":
                    // The as cast yields null when the handler does not implement the expected
                    // interface, and the stub is still added with that null handler.
                    mStubs.Add(new RepositoryHandlerStub(
                        handler as IServerRepositoryHandler, getOrganizationId));
                    break;
                case "BranchHandler":
                    mStubs.Add(new BranchHandlerStub(
                        handler as IServerBranchHandler, getOrganizationId));
                    break;
                case "TriggerHandler":
                    mStubs.Add(new TriggerHandlerStub(
                        handler as IServerTriggerHandler, getOrganizationId));
                    break;
                case "LinkHandler":
                    mStubs.Add(new LinkHandlerStub(
                        handler as IServerLinkHandler, getOrganizationId));
                    break;
                case "AttributeHandler":
                    mStubs.Add(new AttributeHandlerStub(
                        handler as IServerAttributeHandler, getOrganizationId));
                    break;
                case "MarkerHandler":
                    mStubs.Add(new MarkerHandlerStub(
                        handler as IServerMarkerHandler, getOrganizationId));
                    break;
                case "LockHandler":
                    mStubs.Add(new LockHandlerStub(
                        handler as IServerLockHandler, getOrganizationId));
                    break;
                case "ReviewHandler":
                    mStubs.Add(new ReviewHandlerStub(
                        handler as IServerReviewHandler, getOrganizationId));
                    break;
                case "ItemHandler":
                    mStubs.Add(new ItemHandlerStub(
                        handler as IServerItemHandler, getOrganizationId));
                    break;
                case "InfoHandler":
                    mStubs.Add(new InfoHandlerStub(
                        handler as IServerInfoHandler, getOrganizationId));
                    break;
                case "SecurityHandler":
                    // The negotiator is read at this moment, so a later
                    // SetNegotiateActiveDirectory call does not reach a stub already created here.
                    mStubs.Add(new SecurityHandlerStub(
                        handler as IServerSecurityHandler, getOrganizationId,
                        mNegotiateActiveDirectory));
                    break;
                case "CacheHandler":
                    // This is the only case that skips a null handler; every other case adds its
                    // stub even when handler is null.
                    if (handler != null)
                        mStubs.Add(new CacheHandlerStub(handler as ICacheHandler));
                    break;
                case "ReplicationHandler":
                    mStubs.Add(new ReplicationHandlerStub(
                        handler as IServerReplicationHandler, getOrganizationId));
                    break;
                case "ForwardHandler":
                    mStubs.Add(new ForwardHandlerStub(
                        handler as IForwardHandler));
                    break;
                case "CloudWorkspaceHandler":
                    // Unlike the as casts above, a direct cast throws InvalidCastException for a
                    // handler of another type, though null still passes through; the subscription
                    // case below behaves the same way.
                    mStubs.Add(new CloudWorkspaceHandlerStub(
                        (IServerCloudWorkspaceHandler)handler, getOrganizationId));
                    break;
                case "KeyValueHandler":
                    mStubs.Add(new KeyValueHandlerStub(handler as IKeyValueHandler));
                    break;
                case "SubscriptionHandler":
                    mStubs.Add(new SubscriptionHandlerStub(
                        (IServerSubscriptionHandler)handler, getOrganizationId));
                    break;
            }
        }

        public void SetNegotiateActiveDirectory(
            SecurityHandlerStub.INegotiateActiveDirectory negotiateActiveDirectory)
        {
            mNegotiateActiveDirectory = negotiateActiveDirectory;
        }

        IStub ConnectionFromClient.IStubList.FindStub(PlasticMethods method)
        {
            // The first stub whose range covers the method wins, so registration order decides
            // between overlapping stubs. A null result means no registered stub handles the
            // method.
            foreach(IStub stub in mStubs)
            {
                if (stub.Handles(method))
                    return stub;
            }

            return null;
        }

        List<IStub> mStubs = new List<IStub>();
        SecurityHandlerStub.INegotiateActiveDirectory mNegotiateActiveDirectory;
    }
}
