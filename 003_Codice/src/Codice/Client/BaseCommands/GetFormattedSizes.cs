/*
 * Formats a transferred size and a total size in one shared unit, chosen from the total, so both
 * can be shown side by side in progress text.
 */
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class GetFormattedSizes
    {
        public static void ForTransfer(
            long transferSize,
            long totalSize,
            out string formattedUpdatedSizeString,
            out string formattedTotalSizeString)
        {
            SizeConverter.EnumUnitSize unit = SizeConverter.GetSuitableUnit(totalSize);
            // Byte counts print as whole numbers; any larger unit prints with two decimals.
            string formatterNumDecimals = unit == SizeConverter.EnumUnitSize.sizeBytes ? "" : ":#0.00";

            float convertedTransferSize = SizeConverter.ConvertToSize(transferSize, unit);
            float convertedTotalSize = SizeConverter.ConvertToSize(totalSize, unit);

            string formatterTotal = "{0" + formatterNumDecimals + "}"; 

            formattedTotalSizeString = string.Format(formatterTotal, convertedTotalSize);
            int totalLength = formattedTotalSizeString.Length;

            // The transferred size is right-aligned to the width of the total. A total of "12.50"
            // gives the format {0,5:#0.00}, so 3.2 prints as " 3.20". Only the total gets the unit
            // suffix.
            string formatterUpdated = "{0," + totalLength.ToString() + formatterNumDecimals + "}"; 
            formattedUpdatedSizeString = string.Format(formatterUpdated, convertedTransferSize);

            formattedTotalSizeString = formattedTotalSizeString + " " + SizeConverter.GetUnitString(unit);
        }
    }
}
