/*
 * Holds the move-detection settings: a similarity percentage, a minimum line count and whether
 * detection is on, plus an error rate derived from the percentage. LoadConfig and SaveConfig read
 * and write them as three entries of mergetool.conf through ConfigurationManager. The main
 * constructor clamps values that are out of range.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MovedDetectionOptionsInfo
    {
        public int MinimunLinesNumber
        {
            get { return mMinLines; }
        }

        public int SimilarityPercentage
        {
            get { return mSimilarPercent; }
        }

        public double ErrorRateAllowed
        {
            get { return mErrorRateAllowed; }
        }

        public bool AllowMoveDetection
        {
            get { return mbAllowMoveDetection; }
            set { mbAllowMoveDetection = value; }
        }

        /// <summary>
        /// The defaults are 80 percent similarity, a minimum of 2 lines and detection on.
        /// </summary>
        public MovedDetectionOptionsInfo()
            :this(SIMILARITY_PERCENTAGE, MIN_NUMBER_OF_LINES, true)
        { }

        public static MovedDetectionOptionsInfo LoadConfig()
        {
            string filename = "mergetool.conf";

            string enabled = ConfigurationManager.GetEntry(filename, ENABLE_FIELD);
            // Without an enable entry the defaults are used and the other two entries are never
            // read.
            if (enabled == null || enabled == String.Empty)
                return new MovedDetectionOptionsInfo();

            MovedDetectionOptionsInfo info = new MovedDetectionOptionsInfo(
                ConfigurationManager.GetInt(filename, RATIO_FIELD),
                ConfigurationManager.GetInt(filename, LINES_FIELD),
                ConfigurationManager.GetBool(filename, ENABLE_FIELD));

            return info;
        }

        public static void SaveConfig(MovedDetectionOptionsInfo info)
        {
            string filename = "mergetool.conf";
            // The bool is written with ToString, so it is stored as True or False.
            ConfigurationManager.SetEntry(filename, ENABLE_FIELD, info.AllowMoveDetection.ToString());
            ConfigurationManager.SetEntry(filename, RATIO_FIELD, info.SimilarityPercentage.ToString());
            ConfigurationManager.SetEntry(filename, LINES_FIELD, info.MinimunLinesNumber.ToString());
            ConfigurationManager.Save(filename);
        }

        public MovedDetectionOptionsInfo(
            int similarPercent,
            int minLines,
            bool bAllowed)
        {
            mSimilarPercent = similarPercent;
            // A percentage outside 1..100 falls back to 80, and a minimum below 1 becomes 1.
            if (similarPercent <= 0 || similarPercent > 100)
                mSimilarPercent = SIMILARITY_PERCENTAGE;
            if (minLines < 1)
                minLines = 1;

            // This is the fraction of difference allowed: 80 percent gives (100 - 80) / 100.0 =
            // 0.2.
            mErrorRateAllowed = (100 - mSimilarPercent) / 100.0;

            mMinLines = minLines;
            mbAllowMoveDetection = bAllowed;
        }

        double mErrorRateAllowed = 0;
        int mSimilarPercent = 0;
        int mMinLines = 0;
        bool mbAllowMoveDetection = true;

        const short SIMILARITY_PERCENTAGE = 80;
        const short MIN_NUMBER_OF_LINES = 2;

        const string ENABLE_FIELD = "ALLOW_MOVE_DETECTION";
        const string RATIO_FIELD = "MOVE_DETECTION_RATION";
        const string LINES_FIELD = "MIN_LINES_IN_DIFFERENCE";
    }
}
