/*
 * Finds the UnityYAMLMerge executable. It lists the version folders under the Unity Hub editor
 * directory, parses each folder name as a version and keeps the highest. That version is then put
 * into a per-platform path template. A fixed default path is returned when the Hub directory is
 * missing or no folder name parses. On macOS, the major version decides between the newer Helpers
 * location and the legacy Tools one.
 */
using System;
using System.IO;

namespace Codice.Client.Common
{
    public static class GetUnityYAMLMergeInstallationPath
    {
        //C:\Program Files\Unity\Editor\Data\Tools\UnityYAMLMerge.exe
        internal static string UNITYMERGE_TOOL_WINDOWS_DEFAULT = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            @"Unity\Editor\data\Tools\UnityYAMLMerge.exe");

        //C:\Program Files\Unity\Hub\Editor\
        internal static string UNITYMERGE_TOOL_WINDOWS_DIRECTORY = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            @"Unity\Hub\Editor\");

        //C:\Program Files\Unity\Hub\Editor\2018.4.32f1\Editor\Data\Tools\UnityYAMLMerge.exe
        static string UNITYMERGE_TOOL_WINDOWS_VERSION = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles),
            @"Unity\Hub\Editor\{0}\Editor\Data\Tools\UnityYAMLMerge.exe");

        const string UNITYMERGE_TOOL_MACOS_DIRECTORY = @"/Applications/Unity/Hub/Editor/";

        //UnityYAMLMerge path for Unity < 6
        const string UNITYMERGE_TOOL_MACOS_VERSION_LEGACY = @"/Applications/Unity/Hub/Editor/{0}/Unity.app/Contents/Tools/UnityYAMLMerge";

        //UnityYAMLMerge path for Unity >= 6
        const string UNITYMERGE_TOOL_MACOS_VERSION = @"/Applications/Unity/Hub/Editor/{0}/Unity.app/Contents/Helpers/UnityYAMLMerge";

        const string UNITYMERGE_TOOL_MACOS_DEFAULT = @"/Applications/Unity/Unity.app/Contents/Helpers/UnityYAMLMerge";

        /// <summary>
        /// Compared with the first dot-separated number of the chosen folder name, so a folder
        /// named like 6000.0.1f1 selects the Helpers template.
        /// </summary>
        const int UNITY_MAJOR_VERSION_6 = 6000;

        public static string ForWindows()
        {
            // A missing Hub directory falls straight back to the default install path.
            if (!Directory.Exists(UNITYMERGE_TOOL_WINDOWS_DIRECTORY))
                return UNITYMERGE_TOOL_WINDOWS_DEFAULT;

            string[] entries = Directory.GetDirectories(UNITYMERGE_TOOL_WINDOWS_DIRECTORY);

            string latestVersion = GetLatestVersion(entries);

            if (latestVersion == null)
                return UNITYMERGE_TOOL_WINDOWS_DEFAULT;

            // Windows uses a single template whatever the major version.
            return string.Format(UNITYMERGE_TOOL_WINDOWS_VERSION, latestVersion);
        }

        public static string ForMacOs()
        {
            if (!Directory.Exists(UNITYMERGE_TOOL_MACOS_DIRECTORY))
                return UNITYMERGE_TOOL_MACOS_DEFAULT;

            string[] entries = Directory.GetDirectories(UNITYMERGE_TOOL_MACOS_DIRECTORY);

            string latestVersion = GetLatestVersion(entries);

            if (latestVersion == null)
                return UNITYMERGE_TOOL_MACOS_DEFAULT;

            // The string comes from GetVersionString, which keeps the three-part form, so parsing
            // it again succeeds.
            int mayorVersion = ToolVersion.Build(latestVersion).Mayor;

            if (mayorVersion >= UNITY_MAJOR_VERSION_6)
                return string.Format(UNITYMERGE_TOOL_MACOS_VERSION, latestVersion);

            return string.Format(UNITYMERGE_TOOL_MACOS_VERSION_LEGACY, latestVersion);
        }

        /// <summary>
        /// Gives outside callers the private selection logic over a supplied list of paths.
        /// </summary>
        public static string GetLatestVersionForTesting(string[] installationPaths)
        {
            return GetLatestVersion(installationPaths);
        }

        /// <summary>
        /// Only the last path segment of each entry is parsed. Names that do not split into three
        /// dot parts with an integer major and minor and a non-empty build are skipped. The result
        /// is null when none qualify.
        /// </summary>
        static string GetLatestVersion(string[] installationPaths)
        {
            ToolVersion latestVersion = null;

            foreach (string installationPath in installationPaths)
            {
                //2018.4.32f1
                string version = new DirectoryInfo(installationPath).Name;

                ToolVersion currentVersion = ToolVersion.Build(version);

                if (currentVersion == null)
                    continue;

                latestVersion = GetLatestVersion(latestVersion, currentVersion);
            }

            if (latestVersion == null)
                return null;

            return latestVersion.GetVersionString();
        }

        /// <summary>
        /// Compares release type first in enum order (Final above Beta above Alpha above None),
        /// then major, then minor, then the build text by culture-invariant string comparison. For
        /// example, 2019.4.1f1 beats 2020.3.0b2 because a final release ranks above a beta whatever
        /// the numbers. On a full tie the version kept so far is returned.
        /// </summary>
        static ToolVersion GetLatestVersion(ToolVersion latestVersion, ToolVersion currentVersion)
        {
            if (latestVersion == null)
                return currentVersion;

            if (currentVersion == null)
                return latestVersion;

            if ((int)currentVersion.VersionType > (int)latestVersion.VersionType)
                return currentVersion;

            if ((int)currentVersion.VersionType < (int)latestVersion.VersionType)
                return latestVersion;

            if (currentVersion.Mayor > latestVersion.Mayor)
                return currentVersion;

            if (currentVersion.Mayor < latestVersion.Mayor)
                return latestVersion;

            if (currentVersion.Minor > latestVersion.Minor)
                return currentVersion;

            if (currentVersion.Minor < latestVersion.Minor)
                return latestVersion;

            int compareResult = StringComparer.InvariantCulture.Compare(
                currentVersion.BuildVersion,
                latestVersion.BuildVersion);

            if (compareResult > 0)
                return currentVersion;

            //note: by default we return the latest version but could happen that the comparison
            // result is 0, so currentVersion == latestVersion

            return latestVersion;
        }

        /// <summary>
        /// One parsed version folder name: major and minor integers, the build text, and a type
        /// derived from the letters in the build.
        /// </summary>
        class ToolVersion
        {
            /// <summary>
            /// The declaration order is what the integer casts in the comparison rely on.
            /// </summary>
            internal enum Type { None, Alpha, Beta, Final };

            readonly int mMayor = -1;
            readonly int mMinor = -1;
            readonly string mBuildVersion = string.Empty;

            readonly Type mType;

            internal Type VersionType
            {
                get { return mType; }
            }

            internal int Mayor
            {
                get { return mMayor; }
            }

            internal int Minor
            {
                get { return mMinor; }
            }

            internal string BuildVersion
            {
                get { return mBuildVersion; }
            }

            ToolVersion(int mayor, int minor, string build)
            {
                mMayor = mayor;
                mMinor = minor;
                mBuildVersion = build;
                mType = GetVersionType(build);
            }

            /// <summary>
            /// "2018.4.32f1" gives major 2018, minor 4, build "32f1" and type Final. "2018.4",
            /// "x.4.1f1" and "2018.4." give null.
            /// </summary>
            internal static ToolVersion Build(string version)
            {
                if (string.IsNullOrEmpty(version))
                    return null;

                string[] versionSplit = version.Split('.');

                if (versionSplit.Length != 3)
                    return null;

                int mayorVersion = -1;
                if (!int.TryParse(versionSplit[0], out mayorVersion))
                    return null;

                int minorVersion = -1;
                if (!int.TryParse(versionSplit[1], out minorVersion))
                    return null;

                //f == final
                string buildVersion = versionSplit[2];

                if (string.IsNullOrEmpty(buildVersion))
                    return null;

                return new ToolVersion(mayorVersion, minorVersion, buildVersion);
            }

            internal string GetVersionString()
            {
                // Rebuilt from the parsed integers and the build text rather than from the
                // original string.
                return mMayor.ToString() + "." + mMinor.ToString() + "." + mBuildVersion;
            }

            static Type GetVersionType(string build)
            {
                // The letters are checked in the order f, b, a, so the first one found decides the
                // type, and a build with none of them is None.
                if (build.Contains("f"))
                    return Type.Final;

                if (build.Contains("b"))
                    return Type.Beta;

                if (build.Contains("a"))
                    return Type.Alpha;

                return Type.None;
            }
        }
    }
}
