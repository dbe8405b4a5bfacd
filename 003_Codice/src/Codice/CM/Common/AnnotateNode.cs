/*
 * Pairs a revision with its ancestors, which are held in an untyped list.
 */
using System;
using System.Collections;

namespace Codice.CM.Common
{
    [Serializable]
    public class AnnotateNode
    {
        public RevisionInfo RevInfo;
        public IList Ancestors;
    }
}
