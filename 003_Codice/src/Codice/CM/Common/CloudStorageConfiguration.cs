/*
 * Serializable settings holding storage credentials, a container name and an encryption flag.
 */
using System;


namespace Codice.CM.Common
{
    [Serializable]
    public class CloudStorageConfiguration
    {
        public string Credentials;
        public string Container;
        public bool IsEncrytionNeeded;
    }
}
