/*
 * Request and response bodies for workspace operations: revert, checkin, shelve, undelete, move
 * and switch requests, plus xlink, conflict, affected-path and error results. Only SwitchTarget
 * holds logic, turning its target text into a changeset id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace Codice.Client.Api.Model
{
    public class ApiRevert
    {
        public ApiRevert()
        {
        }

        [Required]
        public long Changeset { get; set; }
    }

    public class ApiXlink
    {
        public ApiXlink()
        {
        }

        /// <summary>
        /// ChangesetId is nullable and may be left null. ChangesetGuid always holds a value, which
        /// is Guid.Empty if unset.
        /// </summary>
        public Guid ChangesetGuid { get; set; }

        public long? ChangesetId { get; set; }

        public string Repository { get; set; }

        public string Server { get; set; }
    }

    public class ApplyShelvesetOperationResult
    {
        public ApplyShelvesetOperationResult()
        {
        }

        public List<string> Conflicts { get; set; }
    }

    public class CheckinData
    {
        public CheckinData()
        {
        }

        public string[] Paths { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Recurse is nullable, so a body that omits it can be told apart from one that sets false.
        /// </summary>
        public bool? Recurse { get; set; }
    }

    public class ErrorResponse
    {
        public ErrorResponse()
        {
        }

        public String Message { get; set; }
        public int Code { get; set; }
    }

    public class MoveItemDestination
    {
        public MoveItemDestination()
        {
        }

        [Required]
        public string Destination { get; set; }
    }

    public class ShelveCreateData
    {
        public ShelveCreateData()
        {
        }

        /// <summary>
        /// JsonProperty fixes the lowercase names Newtonsoft uses for these fields.
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("paths")]
        public string[] Paths { get; set; }
    }

    public class SwitchTarget
    {
        public SwitchTarget()
        {
        }

        [Required]
        [RegularExpression(
            "^(changeset)|(label)|(branch)$",
            ErrorMessage = "Switch target type must be one of [changeset, label, branch]"
        )]
        public string ObjectType { get; set; }

        [Required]
        public string Object { get; set; }

        /// <summary>
        /// Parses Object as a number: "42" gives 42, while a branch or label name, or a null
        /// Object, gives -1.
        /// </summary>
        public long GetTargetChangesetId()
        {
            long resultId;

            if (!long.TryParse(Object, out resultId))
                return -1;

            return resultId;
        }
    }

    public class UndeleteData
    {
        public UndeleteData()
        {
        }

        /// <summary>
        /// UndeleteData is read from the JSON fields revSpec and path, both required.
        /// </summary>
        [Required]
        [JsonProperty("revSpec")]
        public string RevSpec { get; set; }

        [Required]
        [JsonProperty("path")]
        public string Path { get; set; }
    }

    public class WorkspaceOperationResult
    {
        public WorkspaceOperationResult()
        {
        }

        public List<string> AffectedPaths { get; set; }
    }
}
