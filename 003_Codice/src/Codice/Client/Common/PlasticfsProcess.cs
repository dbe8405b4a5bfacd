/*
 * Reports whether at least one process named plasticfs is running on this machine.
 */
using System.Diagnostics;

namespace Codice.Client.Common
{
    public class PlasticfsProcess : IPlasticfsProcess
    {
        public bool IsRunning()
        {
            return Process.GetProcessesByName(NAME).Length > 0;
        }

        public const string NAME = "plasticfs";
    }
}
