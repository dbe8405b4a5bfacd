/*
 * Reads and writes the text form of a mount point: the mount: prefix, the mount id string, a # and
 * the repository spec.
 */
using System;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    internal static class MountPointParser
    {
        internal const string MOUNT_POINT_PREFIX = "mount:";

        internal static MountPoint Parse(string line)
        {
            // The prefix is cut by length without checking that it is there, so callers must pass
            // a line that starts with it.
            line =
                line.Substring(MOUNT_POINT_PREFIX.Length);

            string[] tokens = line.Split(SEPARATOR);

            // Exactly one # must follow the prefix; any other token count throws
            // NotSupportedException.
            if (tokens.Length != 2)
                throw new NotSupportedException(
                    string.Format("Wrong mount format for {0}", line));

            return new MountPoint(
                MountPointIdParser.Parse(tokens[0]),
                GetRepSpec(tokens[1], null));
        }

        internal static string GetString(
            MountPoint mount)
        {
            return string.Format("{0}{1}#{2}",
                MOUNT_POINT_PREFIX,
                MountPointIdParser.GetString(mount.Id),
                mount.RepSpec);
        }

        static CM.Common.RepositorySpec GetRepSpec(string repSpec, IUnityOrgResolver unityOrgResolver)
        {
            Codice.Client.Common.SpecGenerator specGenerator = new Codice.Client.Common.SpecGenerator();
            // Builds the spec with a null org resolver.
            return specGenerator.GenRepositorySpec(
                false,
                repSpec,
                unityOrgResolver);
        }

        static readonly char[] SEPARATOR = new char[] { '#' };
    }
}
