/*
 * Removes a leading "$workspace" from a filter rule and keeps a leading "!". For example,
 * "!$workspace/bin" becomes "!/bin" and "$workspace/obj" becomes "/obj". Every other rule comes
 * back unchanged.
 */
using System;

namespace Codice.Client.BaseCommands.Filters
{
    public static class CleanOldWorkspaceVariable
    {
        public static string FromRule(string rule)
        {
            if (rule.Length < WORKSPACE_VARIABLE.Length)
                return rule;
            
            if (rule[0] == '!')
            {
                if (rule.Length <= WORKSPACE_VARIABLE.Length)
                    return rule;

                // With start 1 and a count equal to the variable's length, IndexOf can only return
                // 1, when the variable follows the "!" directly.
                if (rule.IndexOf(WORKSPACE_VARIABLE, 1, WORKSPACE_VARIABLE.Length) == 1)
                    return "!" + rule.Substring(WORKSPACE_VARIABLE.Length + 1);

                return rule;
            }

            if (rule.StartsWith(WORKSPACE_VARIABLE))
                return rule.Substring(WORKSPACE_VARIABLE.Length);

            return rule;
        }

        const string WORKSPACE_VARIABLE = "$workspace";
    }
}
