/*
 * Checks that the server-side stub list routes each sampled protocol method to the stub class
 * named for its handler, once the sixteen handler names are registered.
 */
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using Xunit;

namespace Codice.Tests.Pipe
{
    public class StubDispatchTests
    {
        /// <summary>
        /// Each row pairs a method with the expected stub type name, which is its handler's name
        /// followed by Stub.
        /// </summary>
        [Theory]
        [InlineData(PlasticMethods.CheckRepositoryExists, "RepositoryHandlerStub")]
        [InlineData(PlasticMethods.SetRepositoryHashingAlgorithm, "RepositoryHandlerStub")]
        [InlineData(PlasticMethods.HideBranches, "BranchHandlerStub")]
        [InlineData(PlasticMethods.GetCustomClientMessage, "InfoHandlerStub")]
        [InlineData(PlasticMethods.GetReviewers, "ReviewHandlerStub")]
        [InlineData(PlasticMethods.SetObjectsDataPacket, "ItemHandlerStub")]
        [InlineData(PlasticMethods.GetNamesFromSeids, "SecurityHandlerStub")]
        [InlineData(PlasticMethods.GetMaxPackageVersionSupported, "ReplicationHandlerStub")]
        [InlineData(PlasticMethods.FwdTryFinish, "ForwardHandlerStub")]
        [InlineData(PlasticMethods.ShareCloudWorkspace, "CloudWorkspaceHandlerStub")]
        [InlineData(PlasticMethods.DeleteKeys, "KeyValueHandlerStub")]
        [InlineData(PlasticMethods.UpdateReviewSubscription, "SubscriptionHandlerStub")]
        public void EachMethodIsFoundInTheRangeOfTheStubThatHandlesIt(
            PlasticMethods method, string stubName)
        {
            StubList stubs = new StubList();
            foreach (string handler in new string[] {
                "RepositoryHandler", "BranchHandler", "TriggerHandler", "LinkHandler",
                "AttributeHandler", "MarkerHandler", "LockHandler", "ReviewHandler",
                "ItemHandler", "InfoHandler", "SecurityHandler", "ReplicationHandler",
                "ForwardHandler", "CloudWorkspaceHandler", "KeyValueHandler",
                "SubscriptionHandler" })
            {
                // Only the names matter here: the other two arguments are null, and the test
                // checks nothing but the type of the stub found.
                stubs.RegisterHandler(handler, null, null);
            }

            // FindStub is reached through the ConnectionFromClient.IStubList interface, hence the
            // cast, and the stub is compared by its class name.
            IStub stub = ((ConnectionFromClient.IStubList)stubs).FindStub(method);
            Assert.Equal(stubName, stub.GetType().Name);
        }
    }
}
