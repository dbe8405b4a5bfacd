/*
 * Supplies a custom validation method for nullable long fields: null and non-negative values pass,
 * and a negative value returns an error naming the field.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Codice.Client.Api {
    public class FieldValidator {
        public static ValidationResult ValidateGreaterOrEqualToZero(
            long? value, System.ComponentModel.DataAnnotations.ValidationContext context) {
            if (value == null || value >= 0)
                return ValidationResult.Success;

            // Through array covariance this string array serves both as the format arguments,
            // filling {0} with the member name, and as the list of members that the error applies
            // to.
            string[] error = new string[] { context.MemberName };
            return new ValidationResult(
                String.Format(
                    "The field {0} must be greater than or equal to 0.",
                    error), error);
        }
    }
}
