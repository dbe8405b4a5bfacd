/*
 * A secured path with its branch ids, an FIdAcl that defaults to -1, and a tag. The extended form
 * adds branch names.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class SecuredPathInfo : RepObjectInfo
    {
        public string Path;
        public long[] BrIds;
        public long FIdAcl = -1;
        public string Tag;
    }
    
    [Serializable]
    public class ExtendedSecuredPathInfo : SecuredPathInfo
    {
        public string[] BrNames;
    }
}
