/*
 * A console command that rebuilds a GUID from two decimal 64-bit integers, high first and low
 * second, and prints it. GuidFromLongs is the reverse of Guid2LongsCmd's split, so on the same
 * machine the two commands round-trip a GUID.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    class Longs2GuidCmd : Commands.BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return string.Empty;
        }

        protected override string DoGetUsage()
        {
            return string.Empty;
        }

        protected override string DoGetHelp()
        {
            return string.Empty;
        }

        public override int Execute(CommandLineArguments cla)
        {
            string higharg = cla.ReadArgument();
            string lowarg = cla.ReadArgument();

            // Both reads happen before this check, and exit code 1 is returned only when no
            // argument was read at all.
            if (cla.ArgumentReadCount() == 0)
                return 1;

            // long.Parse throws on text that isn't a valid integer, and nothing here catches that
            // exception.
            long high = long.Parse(higharg);
            long low = long.Parse(lowarg);

            NotifyMessage(GuidFromLongs(high, low).ToString());

            return 0;
        }

        public static Guid GuidFromLongs(long high, long low)
        {
            byte[] guidAsBytes = new byte[16];
            byte[] highAsBytes = BitConverter.GetBytes(high);
            byte[] lowAsBytes = BitConverter.GetBytes(low);

            // High fills bytes 8–15 and low fills bytes 0–7, using BitConverter's machine byte
            // order.
            Array.Copy(highAsBytes, 0, guidAsBytes, 8, highAsBytes.Length);
            Array.Copy(lowAsBytes, 0, guidAsBytes, 0, highAsBytes.Length);

            return new Guid(guidAsBytes);
        }
    }
}
