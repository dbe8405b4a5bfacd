using System;

namespace Codice.Client.Common
{
    /// <summary>
    /// Turns byte counts into sizes in the largest unit (1024 based) under which they are at
    /// least 1, and into text with the unit's name.
    /// </summary>
    public static class SizeConverter
    {
        public enum EnumUnitSize
        {
            sizeBytes,
            sizeKb,
            sizeMb,
            sizeGb,
            sizeTb
        }

        public static EnumUnitSize GetSuitableUnit(long size)
        {
            EnumUnitSize unit = EnumUnitSize.sizeBytes;
            double value = Math.Abs((double)size);

            while (value >= 1024 && unit < EnumUnitSize.sizeTb)
            {
                value /= 1024;
                unit++;
            }

            return unit;
        }

        public static float ConvertToSize(long size, EnumUnitSize unit)
        {
            return (float)(size / Math.Pow(1024, (int)unit));
        }

        public static string GetUnitString(EnumUnitSize unit)
        {
            switch (unit)
            {
                case EnumUnitSize.sizeKb: return "KB";
                case EnumUnitSize.sizeMb: return "MB";
                case EnumUnitSize.sizeGb: return "GB";
                case EnumUnitSize.sizeTb: return "TB";
                default: return "bytes";
            }
        }

        public static string ConvertToSizeString_NoUnit(long size, EnumUnitSize unit)
        {
            return ConvertToSizeString_NoUnit(
                size, unit, unit == EnumUnitSize.sizeBytes ? "{0}" : "{0:#0.00}");
        }

        public static string ConvertToSizeString_NoUnit(long size, EnumUnitSize unit, string format)
        {
            return string.Format(format, ConvertToSize(size, unit));
        }

        public static string ConvertToSizeString(long size)
        {
            EnumUnitSize unit = GetSuitableUnit(size);
            return ConvertToSizeString_NoUnit(size, unit) + " " + GetUnitString(unit);
        }
    }
}
