/*
 * Adapts a SpecGenerator bound to one repository to the ISpecGenerator interface that find queries
 * use. Each Gen method calls the matching SpecGenerator method, passing false as the first
 * argument. When the result is null, it hands the spec text to ExceptIncorrectSpec. GetObjectSpec
 * instead checks the kind of spec and throws an INCORRECTSPEC client exception for anything that
 * is not a RepObjectSpec.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;

namespace Codice.Client.BaseCommands.Find
{
    internal class FindSpecGenerator : ISpecGenerator
    {
        internal FindSpecGenerator(RepositoryInfo repInfo)
        {
            mSpecGen = new SpecGenerator(repInfo);
        }

        AttributeSpec ISpecGenerator.GenAttributeSpec(
            string spec, IUnityOrgResolver unityOrgResolver)
        {
            // The same pattern of a generator call followed by a null check repeats in all five
            // Gen methods below.
            AttributeSpec result = mSpecGen.GenAttributeSpec(
                false, spec, unityOrgResolver);

            if (result == null)
                mSpecGen.ExceptIncorrectSpec(spec);

            return result;
        }

        BranchSpec ISpecGenerator.GenBranchSpec(
            string spec, IUnityOrgResolver unityOrgResolver)
        {
            BranchSpec result = mSpecGen.GenBranchSpec(
                false, spec, unityOrgResolver);

            if (result == null)
                mSpecGen.ExceptIncorrectSpec(spec);

            return result;
        }

        ItemSpec ISpecGenerator.GenItemSpec(string spec, IUnityOrgResolver unityOrgResolver)
        {
            ItemSpec result = mSpecGen.GenItemSpec(false, spec, unityOrgResolver);

            if (result == null)
                mSpecGen.ExceptIncorrectSpec(spec);

            return result;
        }

        LinkEntitySpec ISpecGenerator.GenLinkEntitySpec(
            string spec, IUnityOrgResolver unityOrgResolver)
        {
            LinkEntitySpec result = mSpecGen.GenLinkEntitySpec(
                false, spec, unityOrgResolver);

            if (result == null)
                mSpecGen.ExceptIncorrectSpec(spec);

            return result;
        }

        BaseRevSpec ISpecGenerator.GenRevSpec(
            string spec, IUnityOrgResolver unityOrgResolver)
        {
            BaseRevSpec result = mSpecGen.GenRevSpec(false, spec, unityOrgResolver);

            if (result == null)
                mSpecGen.ExceptIncorrectSpec(spec);

            return result;
        }

        ObjectSpec ISpecGenerator.GetObjectSpec(
            string spec, IUnityOrgResolver unityOrgResolver)
        {
            ObjectSpec result = mSpecGen.GetObjectSpec(spec, unityOrgResolver);

            // The is test is false for null, so a null result raises the same INCORRECTSPEC
            // exception as a spec of another kind.
            if (!(result is RepObjectSpec))
                throw new Codice.Client.Common.CmClientException(
                    "INCORRECTSPEC", spec);

            return result;
        }

        readonly SpecGenerator mSpecGen;
    }
}
