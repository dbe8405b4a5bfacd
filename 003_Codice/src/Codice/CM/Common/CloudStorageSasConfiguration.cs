/*
 * Serializable holder of a data folder URL, a shared access signature and an encryption flag.
 */
using System;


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
