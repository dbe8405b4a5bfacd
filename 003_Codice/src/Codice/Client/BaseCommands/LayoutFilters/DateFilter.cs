/*
 * Holds a date-range filter (a "since" choice, a start, an optional end and a name) and converts
 * it to and from a single space-separated string. Equality ignores the end date while the end is
 * disabled, and names generated for new filters get a numeric suffix until they no longer clash.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.LayoutFilters
{
    public class DateFilter : IFilter
    {
        public SinceTimeType SinceTimeType
        {
            get { return mSinceTimeType; }
            set { mSinceTimeType = value; }
        }

        public System.DateTime StartDate
        {
            get { return mStartDate; }
            set { mStartDate = value; }
        }

        public bool EndDateEnabled
        {
            get { return mEndDateEnabled; }
            set { mEndDateEnabled = value; }
        }

        public System.DateTime EndDate
        {
            get { return mEndDate; }
            set { mEndDate = value; }
        }

        public string FilterName
        {
            get { return mFilterName; }
            set { mFilterName = value; }
        }

        public static DateFilter OneMonthAgo
        {
            get { return BuildFromTimeAgo(SinceTimeType.OneMonthAgo); }
        }

        public DateFilter()
        {
        }

        public DateFilter(
            SinceTimeType sinceTimeType,
            System.DateTime startDate, bool endDateEnabled, System.DateTime endDate,
            string filterName)
        {
            mSinceTimeType = sinceTimeType;
            mStartDate = startDate;
            mEndDateEnabled = endDateEnabled;
            mEndDate = endDate;
            mFilterName = filterName;
        }

        /// <summary>
        /// Both dates are set to now and the end is disabled, so only the "since" type matters
        /// until the caller changes them.
        /// </summary>
        public static DateFilter BuildFromTimeAgo(SinceTimeType timeAgo)
        {
            return new DateFilter(
                timeAgo,
                System.DateTime.Now, false, System.DateTime.Now, string.Empty);
        }

        public static string Serialize(DateFilter dateFilter)
        {
            if (dateFilter == null)
                return string.Empty;

            // The name goes last because it may contain spaces; the dates are written as tick
            // counts so they round-trip exactly.
            return string.Format("{0} {1} {2} {3} {4}",
                dateFilter.SinceTimeType,
                dateFilter.StartDate.Ticks,
                dateFilter.EndDateEnabled,
                dateFilter.EndDate.Ticks,
                dateFilter.FilterName);
        }

        public static DateFilter Deserialize(string serializedDateFilter)
        {
            if (string.IsNullOrEmpty(serializedDateFilter))
                return null;

            string[] fragments = serializedDateFilter.Split(' ');

            SinceTimeType sinceTimeType = (SinceTimeType)
                System.Enum.Parse(typeof(SinceTimeType), fragments[0]);
            // Ticks are read back as Local kind, whatever kind the original value had.
            System.DateTime startDate = new System.DateTime(
                long.Parse(fragments[1]), System.DateTimeKind.Local);
            bool endDateEnabled = bool.Parse(fragments[2]);
            System.DateTime endDate = new System.DateTime(
                long.Parse(fragments[3]), System.DateTimeKind.Local);
            // Everything from the fifth fragment on is rejoined with spaces, so names containing
            // spaces survive; an empty name still leaves one empty fragment and comes back as "",
            // while fewer than five fragments gives null.
            string filterName = fragments.Length > 4 ?
                string.Join(" ", fragments, 4, fragments.Length - 4) : null;
            return new DateFilter(
                sinceTimeType,
                startDate,
                endDateEnabled,
                endDate,
                filterName);
        }

        public static bool AreEqual(DateFilter x, DateFilter y)
        {
            if (x == null || y == null)
                return x == null && y == null;

            if (x.FilterName != y.FilterName)
                return false;
            if (!x.SinceTimeType.Equals(y.SinceTimeType))
                return false;
            if (!x.StartDate.Equals(y.StartDate))
                return false;
            if (x.EndDateEnabled != y.EndDateEnabled)
                return false;
            // With the end disabled the stored end date is ignored, so two filters differing only
            // there count as equal.
            if (!x.EndDateEnabled)
                return true;

            return x.EndDate.Equals(y.EndDate);
        }

        public static string GenerateFilterName(
            System.DateTime startDate,
            System.DateTime endDate,
            bool endDateEnabled,
            List<string> existingFilterNames)
        {
            string generatedName = endDateEnabled ?
                string.Format("{0} - {1}", startDate.ToShortDateString(), endDate.ToShortDateString()) :
                string.Format("{0}", startDate.ToShortDateString());

            if (!existingFilterNames.Contains(generatedName))
                return generatedName;

            // Suffixes count up from 1 until free; for example if "d" and "d_1" both exist the
            // result is "d_2".
            int nameCount = 1;
            while(true)
            {
                string newGeneratedName = generatedName + "_" + nameCount.ToString();
                if(!existingFilterNames.Contains(newGeneratedName))
                    return newGeneratedName;
                nameCount++;
            }
        }

        string mFilterName;
        SinceTimeType mSinceTimeType;
        System.DateTime mStartDate;
        bool mEndDateEnabled;
        System.DateTime mEndDate;
    }
}
