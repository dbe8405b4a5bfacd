/*
 * Declares one call that executes a trigger against a uri, passing two string-to-string variable
 * dictionaries, raw input, input lines and a HumanReadableMessage.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    public interface IWebTriggerClient
    {
        void ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage);
    }
}
