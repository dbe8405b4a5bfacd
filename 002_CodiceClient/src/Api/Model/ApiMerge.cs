/*
 * One merge link for the API: the merge kind as text plus the source changeset model.
 */
using System.ComponentModel.DataAnnotations;

namespace Codice.Client.Api.Model
{
    public class ApiMerge
    {
        public ApiMerge()
        {
        }

        public ApiMerge(
            Codice.CM.Common.MergeChangeType type,
            ApiChangeset sourceChangeset)
        {
            // ToString yields the enum member's name as the MergeType string.
            MergeType = type.ToString();
            SourceChangeset = sourceChangeset;
        }

        public string MergeType { get; set; }

        public ApiChangeset SourceChangeset { get; set; }
    }
}
