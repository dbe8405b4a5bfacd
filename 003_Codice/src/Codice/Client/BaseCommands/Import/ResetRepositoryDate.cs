using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Import
{
    internal static class ResetRepositoryDate
    {
        /// <remarks>
        /// Also we decrease the date a little bit to give us more "slack" when
        /// applying new changes.
        /// </remarks>
        internal static void Reset(
            RepId repId,
            long utcTicks,
            IItemHandler itemHandler)
        {
            try
            {
                // The ticks are taken as UTC ticks since year 1. Moving back one minute, for
                // example from 10:00:00 to 09:59:00, leaves room for later changes that carry
                // equal timestamps.
                System.DateTime repDateTime = new System.DateTime(utcTicks);
                repDateTime = repDateTime.AddMinutes(-1);
                itemHandler.ResetRepositoryDateIfEmpty(repId, (ulong)repDateTime.Ticks);
            }
            catch (System.Exception e)
            {
                // Failures are only logged; the import goes on with the repository's current date.
                mLog.WarnFormat("The repository date could not be changed: {0}", e.Message);
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("import");
    }
}
