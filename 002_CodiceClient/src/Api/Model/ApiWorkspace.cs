/*
 * Workspace request and response models. One carries the name, path and optional repository for
 * creating a workspace; the other describes an existing workspace.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

using Codice.Utils;

using Codice.Client.Common;

namespace Codice.Client.Api.Model
{
    public class ApiNewWorkspace
    {
        public ApiNewWorkspace()
        {
            Name = null;
            Path = null;
            Repository = null;
        }

        [Required]
        public string Name { get; set; }

        [Required]
        public string Path { get; set; }

        public string Repository { get; set; }
    }

    public class ApiWorkspace
    {
        public ApiWorkspace()
        {
            // The parameterless constructor gives every instance a new random Guid. A null wkInfo
            // in the other constructor leaves Guid as Guid.Empty and the strings null.
            Guid = System.Guid.NewGuid();
            Name = null;
            Path = null;
            MachineName = null;
        }

        public ApiWorkspace(
            Codice.CM.Common.WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            Guid = wkInfo.Id;
            // MachineName comes from CmEnvironment, not from wkInfo.
            MachineName = CmEnvironment.MachineName;
            Name = wkInfo.Name;
            Path = wkInfo.ClientPath;
        }

        [Required]
        public string Name { get; set; }

        public Guid Guid { get; set; }

        public string Path { get; set; }

        public string MachineName { get; set; }
    }
}
