/*
 * Three BaseRevSpec forms. PathUserRevSpec adds lbName, brName and a string csNumber to the shared
 * path, PathOnlyUserRevSpec carries only the path, and RevIdUserRevSpec holds just a RevisionId
 * that starts at -1.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public abstract class PathBasedRevSpec : BaseRevSpec
    {
        public string path;
    }

    public class PathUserRevSpec : PathBasedRevSpec
    {
        public string lbName;
        public string brName;
        public string csNumber;
    }

    public class RevIdUserRevSpec : BaseRevSpec
    {
        public long RevisionId = -1;
    }

    public class PathOnlyUserRevSpec : PathBasedRevSpec
    {
    }
}
