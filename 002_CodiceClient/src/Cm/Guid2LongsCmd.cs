/*
 * A console command that splits a GUID argument into two 64-bit integers and prints them. Its
 * description, usage and help texts are all empty strings.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    class Guid2LongsCmd : Commands.BaseConsoleCmd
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
            string arg = cla.ReadArgument();

            if (arg == string.Empty || arg == null)
                return 1;

            // The Guid constructor throws on text that is not a valid GUID, and nothing here
            // catches that exception.
            Guid guid = new Guid(arg);

            long high;
            long low;

            GuidToLongs(guid, out high, out low);

            NotifyMessage(string.Format("high: {0}. low: {1}", high, low));

            return 0;
        }

        void GuidToLongs(Guid guid, out long high, out long low)
        {
            byte[] guidAsBytes = guid.ToByteArray();
            // High comes from bytes 8–15 and low from bytes 0–7 of ToByteArray. This is the same
            // layout Longs2GuidCmd.GuidFromLongs uses to rebuild the GUID.
            high = BitConverter.ToInt64(guidAsBytes, 8);
            low = BitConverter.ToInt64(guidAsBytes, 0);
        }
    }
}
