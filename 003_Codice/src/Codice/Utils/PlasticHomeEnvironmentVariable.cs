/*
 * Reads PLASTIC_HOME from the process scope, then the user scope, then the machine scope,
 * returning the first non-empty value. The machine lookup is returned as is, so null or empty
 * means the variable is unset in every scope.
 */
using System;

namespace Codice.Utils
{
    public static class PlasticHomeEnvironmentVariable
    {
        public static string GetValue()
        {
            string plasticHomeValue = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Process);

            if (!string.IsNullOrEmpty(plasticHomeValue))
                return plasticHomeValue;

            plasticHomeValue = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.User);

            if (!string.IsNullOrEmpty(plasticHomeValue))
                return plasticHomeValue;

            return Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Machine);
        }

        const string PLASTIC_HOME = "PLASTIC_HOME";
    }
}
