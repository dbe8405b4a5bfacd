/*
 * Builds a RevSpec for a server path body such as "serverpath:/src/a.cs" at a branch, label or
 * changeset. The repository is taken from its text or from the defaults.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevServerPathSpecGenerator
    {
        internal static RevSpec Gen(
            string body,
            string brName,
            string lbName,
            string csNumber,
            string repSpec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            string sPath = ExtractSpecString.Extract(
                body, SERVER_PATH_PREFFIX);

            if (string.IsNullOrEmpty(sPath))
                return null;

            if (!HasEspecificRevisionInfo.Check(
                    brName, lbName, csNumber))
                return null;

            // IsValidServerPath is true for a path that does not start with '/'. Such a path, for
            // example "src/a.cs", throws a CmException rather than returning null. The earlier
            // empty check keeps path[0] in range.
            if (IsValidServerPath(sPath))
                throw new CmException(
                    "NOT_VALID_CM_PATH",
                    sPath);

            RevSpec result = new RevSpec();

            result.cmPath = sPath;
            result.brName = brName;
            result.lbName = lbName;

            // changesetNumber is parsed after the path is accepted. A value that IdParser rejects
            // still gives null.
            if (!IdParser.TryParse(csNumber, out result.changesetNumber))
                return null;

            if (string.IsNullOrEmpty(repSpec))
            {
                result.repSpec = defaultRepSpec;
                return result;
            }

            result.repSpec = RepositorySpecGenerator.Parse(
                false, repSpec, defaultServer, unityOrgResolver);
            return result;
        }

        private static bool IsValidServerPath(string path)
        {
            return path[0] != '/';
        }

        internal const string SERVER_PATH_PREFFIX = "serverpath:";
    }
}
