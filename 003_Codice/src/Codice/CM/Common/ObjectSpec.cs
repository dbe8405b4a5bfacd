using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ObjectSpec
    {
    }

    #region RepositorySpec
    [Serializable]
    public class RepositorySpec : ObjectSpec
    {
        RepositorySpec() { }

        /// <summary>
        /// Gets or sets the server for this <see cref="RepositorySpec"/>.
        /// </summary>
        /// <value>
        /// The server.
        /// </value>
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the name for this <see cref="RepositorySpec"/>.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Returns a fresh instance on each call, with null name and server.
        /// </summary>
        public static RepositorySpec Empty
        {
            get
            {
                return new RepositorySpec();
            }
        }

        public static RepositorySpec BuildFromNameAndResolvedServer(string name, string server)
        {
            RepositorySpec result = new RepositorySpec();
            result.Name = name;
            result.Server = server;
            return result;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            var spec = obj as RepositorySpec;
            if (spec == null)
                return false;

            // Names match exactly, but servers match through ServerLocator, so two specs can be
            // equal even when their server strings differ.
            return
                spec.Name == Name && IsSameServer(spec.Server);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // With no name, null is returned even if a server is set.
            if (string.IsNullOrEmpty(Name))
                return null;

            if (string.IsNullOrEmpty(Server))
                return Name;
            return Name + "@" + Server;
        }

        public bool EqualsToRepInfo(RepositoryInfo repInfo)
        {
            if (repInfo == null)
                return false;
            return Name == repInfo.Name && IsSameServer(repInfo.Server);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // Built from the name only, since Equals may treat different server strings as
            // the same server.
            return (Name ?? string.Empty).GetHashCode();
        }

        bool IsSameServer(string server)
        {
            return ServerLocator.Get().AreSameServer(Server, server);
        }
    }
    #endregion

    [Serializable]
    public class RepObjectSpec : ObjectSpec
    {
        public RepositorySpec repSpec;
    }

    [Serializable]
    public class BaseRevSpec : RepObjectSpec
    {
    }

    [Serializable]
    public class RevSpec : BaseRevSpec
    {
        public string cmPath;
        public string lbName;
        public string brName;
        public long changesetNumber = -1;
        public long itemId = -1;
	}

    /// <summary>
    /// Marks a revision path to be matched without case by putting "[ignorecase]" in front of it.
    /// </summary>
    public static class IgnoreCaseRevSpecPath
    {
        const string IGNORE_CASE_PREFFIX = "[ignorecase]";

        public static bool IsIgnoreCasePath(string path)
        {
            return path.StartsWith(IGNORE_CASE_PREFFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// Strips the prefix without checking that it is there, so call IsIgnoreCasePath first; a
        /// path shorter than the prefix throws.
        /// </summary>
        public static string CleanIgnoreCasePath(string path)
        {
            return path.Substring(IGNORE_CASE_PREFFIX.Length);
        }

        public static string ConvertToIgnoreCasePath(string path)
        {
            return IGNORE_CASE_PREFFIX + path;
        }
    }
}
