/*
 * Builds the color scheme for the diff and merge views. Create fills a fresh instance from the
 * DiffMergeDefaultColors palette and then lets a configuration file override the source, base and
 * destination colors. ColorConfigurationStorer reads and writes those three colors through
 * ConfigurationManager under fixed keys. A process-wide instance lives in Value; the static
 * constructor builds it once from mergetoolcolors.conf, and any caller can replace it. The
 * Get...Color helpers derive drawing colors from a base color by swapping in a configured alpha or
 * darkening it, and GetCombinedColor blends source and destination.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Client.Differences.Graphic
{
    public class ColorConfiguration
    {
        /// <summary>
        /// Fallbacks that LoadConfiguration uses when the file has no entry for the matching color;
        /// Create sets them from the palette before loading.
        /// </summary>
        public ArgbColor DefaultSourceColor;
        public ArgbColor DefaultBaseColor;
        public ArgbColor DefatultDestinationColor;

        /// <summary>
        /// Source, base and destination are the only colors a file can change, and they stay null
        /// until LoadConfiguration runs. The remaining colors and alphas are copied straight from
        /// the palette.
        /// </summary>
        public ArgbColor SourceColor;
        public ArgbColor BaseColor;
        public ArgbColor DestinationColor;
        public ArgbColor CurrentConflictColor;
        public ArgbColor CurrentConflictBorderColor;
        public ArgbColor CurrentAutomaticConflictColor;
        public ArgbColor DiffLinesColor;
        public ArgbColor DiffLinesMoveColor;

        public ArgbColor CollapsedDiffColor;

        public ArgbColor AddedColor;
        public ArgbColor ChangedColor;
        public ArgbColor DeletedColor;
        public ArgbColor MovedColor;
        public ArgbColor MultifileMovedColor;
        public ArgbColor MergeAutomaticConflictColor;
        public ArgbColor MergeManualConflictColor;
        public ArgbColor MergeManualSolvedConflictColor;
        public ArgbColor EmptyColor;

        public ArgbColor ResolvedColor;
        public ArgbColor UnselectedLineColor;
        public ArgbColor UnresolvedColor;
        public ArgbColor TransparentMultifileMovedColor;
        public ArgbColor UnspecifiedIconTypeColor;

        /// <summary>
        /// Alpha values from 0 to 255 that the Get...Color helpers put in place of a color's own
        /// alpha.
        /// </summary>
        public int CombinedDiffAlpha;
        public int DiffAlpha;
        public int InsideDiffAlpha;
        public int DeletedDiffAlpha;
        public int MovedDiffAlpha;
        public int UnselectedDiffAlpha;

        static ColorConfiguration mValue;

        static ColorConfiguration()
        {
            mValue = Create(DEFAULT_COLOR_CONFIG_FILE);
        }

        public static ColorConfiguration Value
        {
            get { return mValue; }
            set { mValue = value; }
        }

        /// <summary>
        /// Order matters: the Default... fields must be set before LoadConfiguration reads them as
        /// fallbacks. The palette instances are assigned by reference, and since ArgbColor exposes
        /// only getters, they cannot be altered through the result.
        /// </summary>
        public static ColorConfiguration Create(string configFile)
        {
            ColorConfiguration result = new ColorConfiguration();

            result.DefaultSourceColor = DiffMergeDefaultColors.DEFAULT_SOURCE_COLOR;
            result.DefaultBaseColor = DiffMergeDefaultColors.DEFAULT_BASE_COLOR;
            result.DefatultDestinationColor = DiffMergeDefaultColors.DEFAULT_DESTINATION_COLOR;
            result.CurrentConflictColor = DiffMergeDefaultColors.CURRENT_CONFLICT_COLOR;
            result.CurrentConflictBorderColor = DiffMergeDefaultColors.CURRENT_CONFLICT_BORDER_COLOR;
            result.CurrentAutomaticConflictColor = DiffMergeDefaultColors.CURRENT_AUTOMATIC_CONFLICT_COLOR;
            result.DiffLinesColor = DiffMergeDefaultColors.DIFFLINES_COLOR;
            result.DiffLinesMoveColor = DiffMergeDefaultColors.DIFFLINES_MOVE_COLOR;
            result.CollapsedDiffColor = DiffMergeDefaultColors.COLLAPSED_DIFF_COLOR;
            result.AddedColor = DiffMergeDefaultColors.ADDED_COLOR;
            result.ChangedColor = DiffMergeDefaultColors.CHANGED_COLOR;
            result.DeletedColor = DiffMergeDefaultColors.DELETED_COLOR;
            result.MovedColor = DiffMergeDefaultColors.MOVED_COLOR;
            result.MultifileMovedColor = DiffMergeDefaultColors.MULTIFILE_MOVED_COLOR;
            result.MergeAutomaticConflictColor = DiffMergeDefaultColors.MERGE_AUTOMATIC_CONFLICT_COLOR;
            result.MergeManualConflictColor = DiffMergeDefaultColors.MERGE_MANUAL_CONFLICT_COLOR;
            result.MergeManualSolvedConflictColor = DiffMergeDefaultColors.MERGE_MANUAL_SOLVED_CONFLICT_COLOR;
            result.EmptyColor = DiffMergeDefaultColors.EMPTY_COLOR;
            result.ResolvedColor = DiffMergeDefaultColors.RESOLVED_COLOR;
            result.UnselectedLineColor = DiffMergeDefaultColors.UNSELECTED_LINE_COLOR;
            result.UnresolvedColor = DiffMergeDefaultColors.UNRESOLVED_COLOR;
            result.TransparentMultifileMovedColor = DiffMergeDefaultColors.TRANSPARENT_MULTIFILE_MOVED_COLOR;
            result.UnspecifiedIconTypeColor = DiffMergeDefaultColors.UNSPECIFIED_ICONTYPE_COLOR;

            result.CombinedDiffAlpha = DiffMergeDefaultColors.COMBINED_DIFF_ALPHA;
            result.DiffAlpha = DiffMergeDefaultColors.DIFF_ALPHA;
            result.InsideDiffAlpha = DiffMergeDefaultColors.INSIDE_DIFF_ALPHA;
            result.DeletedDiffAlpha = DiffMergeDefaultColors.DELETED_DIFF_ALPHA;
            result.MovedDiffAlpha = DiffMergeDefaultColors.MOVED_DIFF_ALPHA;
            result.UnselectedDiffAlpha = DiffMergeDefaultColors.UNSELECTED_DIFF_ALPHA;

            LoadConfiguration(result, configFile);
            return result;
        }

        /// <summary>
        /// Overwrites only SourceColor, BaseColor and DestinationColor of an existing instance.
        /// Calling it again with another file re-reads those three and leaves every other field
        /// untouched.
        /// </summary>
        public static void LoadConfiguration(
            ColorConfiguration configuration, string configFile)
        {
            configuration.SourceColor = ColorConfigurationStorer.GetSourceColor(
                configFile, configuration.DefaultSourceColor);

            configuration.BaseColor = ColorConfigurationStorer.GetBaseColor(
                configFile, configuration.DefaultBaseColor);

            configuration.DestinationColor = ColorConfigurationStorer.GetDestinationColor(
                configFile, configuration.DefatultDestinationColor);
        }

        /// <summary>
        /// Averages the source and destination channels with integer division and uses
        /// CombinedDiffAlpha. With the defaults (180, 205, 230) and (195, 250, 145), the result is
        /// alpha 150 with (187, 227, 187). Both colors must already be loaded, or this throws on
        /// null.
        /// </summary>
        public ArgbColor GetCombinedColor()
        {
            ArgbColor sourceColor = SourceColor;
            ArgbColor destinationColor = DestinationColor;

            return new ArgbColor(CombinedDiffAlpha,
                    (sourceColor.R + destinationColor.R) / 2,
                    (sourceColor.G + destinationColor.G) / 2,
                    (sourceColor.B + destinationColor.B) / 2);
        }

        /// <summary>
        /// A merge splitter takes the color of the region on its left; any other splitter uses the
        /// fixed DiffLinesColor.
        /// </summary>
        public ArgbColor GetSplitterFillColor(ColorTextRegion leftRegion, bool isMergeSplitter)
        {
            if (isMergeSplitter)
                return leftRegion.Color;

            return DiffLinesColor;
        }

        /// <summary>
        /// Keeps the channels and swaps in DiffAlpha, 90 by default. The delete, move and
        /// unselected variants below do the same with their own alpha.
        /// </summary>
        public ArgbColor GetDiffColor(ArgbColor color)
        {
            return new ArgbColor(DiffAlpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// Darkens each channel by 20, clamps at 0 and applies InsideDiffAlpha: CHANGED_COLOR (6,
        /// 150, 185) becomes (0, 130, 165) with alpha 165 by default.
        /// </summary>
        public ArgbColor GetInsideDiffColor(ArgbColor color)
        {
            return new ArgbColor(InsideDiffAlpha,
                Math.Max(color.R - INSIDE_DIFF_FACTOR, MIN_COLOR_VALUE),
                Math.Max(color.G - INSIDE_DIFF_FACTOR, MIN_COLOR_VALUE),
                Math.Max(color.B - INSIDE_DIFF_FACTOR, MIN_COLOR_VALUE));
        }

        public ArgbColor GetDeleteDiffColor(ArgbColor color)
        {
            return new ArgbColor(DeletedDiffAlpha, color.R, color.G, color.B);
        }

        public ArgbColor GetMoveColor(ArgbColor color)
        {
            return new ArgbColor(MovedDiffAlpha, color.R, color.G, color.B);
        }

        public ArgbColor GetUnselectedColor(ArgbColor color)
        {
            return new ArgbColor(UnselectedDiffAlpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// Read by the static constructor; it has the same text as the starting value in
        /// ColorConfigurationConfigFile, but the two are separate values.
        /// </summary>
        const string DEFAULT_COLOR_CONFIG_FILE = "mergetoolcolors.conf";
        const int INSIDE_DIFF_FACTOR = 20;
        const int MIN_COLOR_VALUE = 0;
    }

    /// <summary>
    /// Maps each of the three configurable colors to its key in the given config file and converts
    /// between stored integers and ArgbColor.
    /// </summary>
    public static class ColorConfigurationStorer
    {
        public static ArgbColor GetSourceColor(string configFile, ArgbColor defaultSourceColor)
        {
            return GetColor(configFile, SOURCE_COLOR_KEY, defaultSourceColor);
        }

        public static ArgbColor GetBaseColor(string configFile, ArgbColor defaultBaseColor)
        {
            return GetColor(configFile, BASE_COLOR_KEY, defaultBaseColor);
        }

        public static ArgbColor GetDestinationColor(string configFile, ArgbColor defaultDestinationColor)
        {
            return GetColor(configFile, DESTINATION_COLOR_KEY, defaultDestinationColor);
        }

        public static void SetSourceColor(int color, string configFile)
        {
            SetColor(SOURCE_COLOR_KEY, color, configFile);
        }

        public static void SetBaseColor(int color, string configFile)
        {
            SetColor(BASE_COLOR_KEY, color, configFile);
        }

        public static void SetDestinationColor(int color, string configFile)
        {
            SetColor(DESTINATION_COLOR_KEY, color, configFile);
        }

        /// <summary>
        /// Stores the packed ARGB integer as its decimal string and saves the file right away, so
        /// each setter call triggers its own save.
        /// </summary>
        static void SetColor(string key, int val, string configFile)
        {
            ConfigurationManager.SetEntry(configFile, key, val.ToString());
            ConfigurationManager.Save(configFile);
        }

        /// <summary>
        /// A result of int.MinValue from ConfigurationManager.GetInt is taken to mean no usable
        /// entry, and the caller's default is returned. Any other value is unpacked by
        /// ArgbColor.GetColor.
        /// </summary>
        static ArgbColor GetColor(string configFile, string key, ArgbColor defaultValue)
        {
            int colorValue = ConfigurationManager.GetInt(configFile, key);

            if (colorValue == int.MinValue)
                return defaultValue;

            return ArgbColor.GetColor(colorValue);
        }

        static string SOURCE_COLOR_KEY = "SourceColor";
        static string BASE_COLOR_KEY = "BaseColor";
        static string DESTINATION_COLOR_KEY = "DestinationColor";
    }

    /// <summary>
    /// A process-wide, settable config file name that starts as mergetoolcolors.conf.
    /// </summary>
    public static class ColorConfigurationConfigFile
    {
        public static string Current
        {
            get { return mConfigFile; }
            set { mConfigFile = value; }
        }

        static string mConfigFile = "mergetoolcolors.conf";
    }
}
