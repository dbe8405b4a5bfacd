using System;

namespace Codice.Client.BaseCommands.Sync
{
    public class Repository
    {
        public string Name { get { return mName; } }
        public string Url { get { return mUrl; } }

        public Repository(string url)
        {
            mUrl = url;
            mName = GetUrlWithoutProtocol(url);
        }

        public override bool Equals(object obj)
        {
            Repository objAsRepository = obj as Repository;
            if (objAsRepository == null)
                return false;

            return mName.Equals(objAsRepository.mName);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        /// <summary>
        /// Only the first "://" is stripped. A URL without it is used whole as the name.
        /// </summary>
        private string GetUrlWithoutProtocol(string url)
        {
            int index = url.IndexOf(PROTOCOL_SEPARATOR);
            if (index == -1)
                return url;

            return url.Substring(index + PROTOCOL_SEPARATOR.Length);
        }

        const string PROTOCOL_SEPARATOR = "://";

        private string mUrl;
        private string mName;
    }
}
