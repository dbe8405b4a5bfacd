using System.Globalization;

namespace Codice.Client.Common
{
    /// <summary>
    /// Turns a byte count into a size in the largest unit (bytes, KB, MB, GB, TB, powers of 1024)
    /// that keeps it at one or more.
    /// </summary>
    public static class SizeConverter
    {
        public enum EnumUnitSize
        {
            sizeBytes,
            sizeKB,
            sizeMB,
            sizeGB,
            sizeTB
        }

        public static string ConvertToSizeString(long size)
        {
            EnumUnitSize unit = GetSuitableUnit(size);
            return ConvertToSizeString_NoUnit(size, unit) + " " + GetUnitString(unit);
        }

        public static string ConvertToSizeString_NoUnit(long size, EnumUnitSize unit)
        {
            if (unit == EnumUnitSize.sizeBytes)
                return size.ToString(CultureInfo.CurrentCulture);

            return ConvertToSize(size, unit).ToString("#0.00", CultureInfo.CurrentCulture);
        }

        public static EnumUnitSize GetSuitableUnit(long size)
        {
            EnumUnitSize unit = EnumUnitSize.sizeBytes;
            double value = size < 0 ? -(double)size : size;

            while (value >= 1024 && unit < EnumUnitSize.sizeTB)
            {
                value /= 1024;
                unit++;
            }

            return unit;
        }

        public static float ConvertToSize(long size, EnumUnitSize unit)
        {
            double value = size;

            for (int i = 0; i < (int)unit; i++)
                value /= 1024;

            return (float)value;
        }

        public static string GetUnitString(EnumUnitSize unit)
        {
            switch (unit)
            {
                case EnumUnitSize.sizeKB:
                    return "KB";
                case EnumUnitSize.sizeMB:
                    return "MB";
                case EnumUnitSize.sizeGB:
                    return "GB";
                case EnumUnitSize.sizeTB:
                    return "TB";
                default:
                    return "bytes";
            }
        }
    }
}
