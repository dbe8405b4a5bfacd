/*
 * JSON shape of a new-version check: the version name, release date, how many versions behind,
 * links, and lists of features and fixes, with alpha lists kept separate. GetInstallerUrl derives
 * an installer link from the download link.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class NewVersionResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("releaseDate")]
        public DateTime ReleaseDate { get; set; }

        [JsonProperty("versionsBehind")]
        public int VersionsBehind { get; set; }

        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }

        [JsonProperty("downloadLink")]
        public string DownloadLink { get; set; }

        [JsonProperty("releaseNotesLink")]
        public string ReleaseNotesLink { get; set; }

        [JsonProperty("newFeatures")]
        public List<string> NewFeatures { get; set; }

        [JsonProperty("fixedBugs")]
        public List<string> FixedBugs { get; set; }

        [JsonProperty("alphaNewFeatures")]
        public List<string> AlphaNewFeatures { get; set; }

        [JsonProperty("alphaFixedBugs")]
        public List<string> AlphaFixedBugs { get; set; }

        public string GetInstallerUrl()
        {
            if (string.IsNullOrEmpty(DownloadLink))
                return string.Empty;

            // Every '/download/' is rewritten, so 'x/download/y' becomes
            // 'x/download/downloadinstaller/y'; a link without that text comes back unchanged, and
            // a null or empty link gives an empty string.
            return DownloadLink.Replace("/download/", "/download/downloadinstaller/");
        }
    }
}
