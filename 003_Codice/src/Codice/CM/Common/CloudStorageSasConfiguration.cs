using System;

using Codice.CM.Common.Ser;

namespace Codice.CM.Common
{
    [Serializable]
    public class CloudStorageSasConfiguration
    {
        public string DataFolderUrl;
        public string SharedAccessSignature;
        public bool IsEncrytionNeeded;
    }
}
