using System;

using Codice.Client.Commands.CheckIn;

namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// What the check-in operations share: reading their flags, and the error of a check-in that
    /// found nothing to check in.
    /// </summary>
    public static class CheckinGenericOperation
    {
        /// <summary>
        /// True only when every bit of flag is set in flags.
        /// </summary>
        public static bool IsFlagActive(CheckinFlags flags, CheckinFlags flag)
        {
            return (flags & flag) == flag;
        }

        /// <summary>
        /// Nothing was checked in; CurrentCsetSpec names the changeset the workspace stays on.
        /// </summary>
        public class EmptyCheckinException : Exception
        {
            public string CurrentCsetSpec { get; private set; }

            public EmptyCheckinException(string message, string currentCsetSpec)
                : base(message)
            {
                CurrentCsetSpec = currentCsetSpec;
            }
        }
    }
}
