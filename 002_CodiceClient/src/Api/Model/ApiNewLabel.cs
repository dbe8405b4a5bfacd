/*
 * Request body for creating a label on a changeset. Name and changeset are required, and the
 * changeset is also checked by FieldValidator's ValidateGreaterOrEqualToZero method.
 */
using System.ComponentModel.DataAnnotations;

namespace Codice.Client.Api.Model
{
    public class ApiNewLabel
    {
        [Required]
        public string Name { get; set; }

        [Required]
        [CustomValidation(typeof(FieldValidator), "ValidateGreaterOrEqualToZero")]
        public long? Changeset { get; set; }

        public string Comment { get; set; }

        public bool ApplyToXlinks { get; set; }
    }
}
