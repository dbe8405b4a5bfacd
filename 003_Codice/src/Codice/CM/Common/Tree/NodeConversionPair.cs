/*
 * Couples a source node with the node it was converted into.
 */
namespace Codice.CM.Common.Tree
{
    public struct NodeConversionPair<T, U>
    {
        public NodeConversionPair(T sourceNode, U resultNode)
        {
            SourceNode = sourceNode;
            ResultNode = resultNode;
        }

        public readonly T SourceNode;
        public readonly U ResultNode;
    }
}
