/*
 * Turns strings of the form "size=value;size=value" into size-to-value dictionaries for
 * FlexibleBufferPool.BuildPool. Each getter parses the default string first and then the specific
 * string into the same dictionary, so a size found in both keeps the specific value. Sizes accept
 * a "kb" or "mb" suffix in any letter case.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    public static class FlexibleBufferPoolConfig
    {
        public static Dictionary<int, int> GetNumBuffersBeforeWaitBySize(
            string numBuffersBeforeWait, string defaultValue)
        {
            Dictionary<int, int> valuesBySize = new Dictionary<int, int>();

            // First let's fill (if any) with the default value (same logic so we avoid code replication)
            FillValuesBySize("NumBuffersBeforeWait", defaultValue, valuesBySize);

            // With no specific setting, the default entries alone are returned.
            if (string.IsNullOrEmpty(numBuffersBeforeWait))
            {
                mLog.Info("NumBuffersBeforeWait is empty. Using default values");
                return valuesBySize;
            }

            // Entries parsed before an exception stay in the dictionary, and that partial result
            // is what is returned.
            try
            {
                FillValuesBySize("NumBuffersBeforeWait", numBuffersBeforeWait, valuesBySize);
                return valuesBySize;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "NumBuffersBeforeWait '{0}' is not valid. Error:'{0}{1}{2}",
                    ex.Message, Environment.NewLine);
                return valuesBySize;
            }
        }

        public static Dictionary<int, int> GetWaitTimesBySize(string waitTime, string defaultValue)
        {
            Dictionary<int, int> valuesBySize = new Dictionary<int, int>();

            // First let's fill (if any) with the default value (same logic so we avoid code replication)
            FillValuesBySize("WaitTime", defaultValue, valuesBySize);

            if (string.IsNullOrEmpty(waitTime))
            {
                mLog.Info("WaitTime is empty. Using default");
                return valuesBySize;
            }
            
            try
            { 
                FillValuesBySize("WaitTime", waitTime, valuesBySize);
                return valuesBySize;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "WaitTime '{0}' is not valid. Using default. Error:'{0}{1}{2}",
                    ex.Message, Environment.NewLine);
                return valuesBySize;
            }
        }

        public static void FillValuesBySize(string settingName, string settingValue,
            Dictionary<int, int> valuesBySize)
        {
            // RemoveEmptyEntries drops the empty pieces left by doubled or trailing separators.
            string[] configValues = settingValue.Split(
                new char[] { CONFIG_VALUES_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < configValues.Length; i++)
            {
                string[] configValueParts = configValues[i].Split(
                    new char[] { CONFIG_VALUE_KEY_VALUE_SEPARATOR },
                    StringSplitOptions.RemoveEmptyEntries);

                int size;
                int value;
                // An entry is logged and skipped unless it splits into exactly two parts and both
                // parse; "64kb=4" gives size 65536 with value 4.
                if (configValueParts.Length != 2
                    || !TryParseSize(configValueParts[0], out size)
                    || !int.TryParse(configValueParts[1], out value))
                {
                    mLog.ErrorFormat(
                        "{0} '{1}' is not valid. Ignored", settingName, configValues[i]);
                    continue;
                }

                // The indexer overwrites, so a later entry for the same size replaces an earlier
                // one, including one from the defaults.
                valuesBySize[size] = value;
            }
        }

        static bool TryParseSize(string str, out int value)
        {
            int multiplier = 1;

            if (str.EndsWith("kb", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 1024;
                str = str.Remove(str.Length - "kb".Length);
            }

            // "2MB" becomes 2 with multiplier 1048576, giving 2097152.
            if (str.EndsWith("mb", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 1024 * 1024;
                str = str.Remove(str.Length - "mb".Length);
            }

            if (!int.TryParse(str, out value))
                return false;

            value = value * multiplier;
            return true;
        }

        const char CONFIG_VALUES_SEPARATOR = ';';
        const char CONFIG_VALUE_KEY_VALUE_SEPARATOR = '=';

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
