using System;

using Codice.Client.Common;
using Codice.CM.Triggers;

namespace Codice.Client.BaseCommands.Triggers
{
    /// <summary>
    /// The variables that every client trigger gets, whatever its event: who runs it, on which
    /// machine and against which server.
    /// </summary>
    public static partial class TriggerManager
    {
        static void AddStandardVariableBlock(
            TriggerExecutionBlock executionBlock, string server)
        {
            executionBlock.Variables.Add("PLASTIC_USER", UserInfo.Get().GetCurrentUserName());
            executionBlock.Variables.Add("PLASTIC_CLIENTMACHINE", Environment.MachineName);
            executionBlock.Variables.Add("PLASTIC_SERVER", server);
        }
    }
}
