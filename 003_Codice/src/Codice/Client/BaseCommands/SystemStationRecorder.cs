/*
 * Keeps a running average for each performance counter from the samples passed in as text. Each
 * sample that parses as a number is truncated to a whole number and added to that counter's sum
 * and count, and the whole-number text is returned for display. The average is integer sum divided
 * by count. Counters are keyed by reference and kept until Reset.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Codice.Client.BaseCommands
{
    internal class SystemStationRecorder
    {
        internal string RecordSample(PerformanceCounter counter, string value)
        {
            // A null counter or value records nothing and returns an empty string.
            if (counter == null || value == null)
                return string.Empty;

            string parsedValue = value;

            if (!mRecords.ContainsKey(counter))
                mRecords.Add(counter, new CounterRecord());

            mRecords[counter].UpdateRecord(value, out parsedValue);
            return parsedValue;
        }

        internal string GetAverageValue(PerformanceCounter entry)
        {
            if (!mRecords.ContainsKey(entry))
                return string.Empty;

            long value = 0;

            try
            {
                CounterRecord record = mRecords[entry];
                // Integer division: samples 3.7 and 4.2 are stored as 3 and 4, so the average is
                // 7/2 = 3. A counter with no parsed samples divides by zero, which the catch turns
                // into an empty string.
                value = record.CurrentSum / record.NumOfSamples;
            }
            catch
            {
                return string.Empty;
            }

            return value.ToString();
        }

        internal PerformanceCounter[] GetRegisteredCounterEntries()
        {
            // Returns a copy of the keys, so callers cannot change the recorder's set of counters.
            PerformanceCounter[] counters = new PerformanceCounter[mRecords.Keys.Count];
            mRecords.Keys.CopyTo(counters, 0);
            return counters;
        }

        internal void Reset()
        {
            mRecords.Clear();
        }

        Dictionary<PerformanceCounter, CounterRecord> mRecords =
            new Dictionary<PerformanceCounter, CounterRecord>();
    }

    class CounterRecord
    {
        internal void UpdateRecord(string strValue, out string parsedValue)
        {
            parsedValue = strValue;

            float floatValue;
            // Parsing follows the current culture. Text that does not parse is returned unchanged
            // and is not counted.
            if (!float.TryParse(strValue, out floatValue))
                return;

            // The cast truncates toward zero, e.g. 3.9 becomes 3 and -1.5 becomes -1.
            long value = (long)floatValue;

            CurrentSum += value;
            NumOfSamples++;
            parsedValue = value.ToString();
        }

        internal long CurrentSum = 0;
        internal int NumOfSamples = 0;
    }
}
