/*
 * Extracts the project part of a repository name. It returns the text before the first '/', or an
 * empty string when the name is null, empty or contains no '/'.
 */
using System;

namespace Codice.CM.Common
{
    public static class CloudProject
    {
        private const char UnityProjectSeparator = '/';
        public static string GetProjectName(string repositoryName)
        {
            if (string.IsNullOrEmpty(repositoryName))
            {
                return string.Empty;
            }

            string[] split = repositoryName.Split(UnityProjectSeparator);
            // "proj/repo" splits into two parts and yields "proj". "repo" gives one part and
            // yields empty.
            if (split.Length <= 1)
            {
                return string.Empty;
            }

            return split[0];
        }
    }
}
