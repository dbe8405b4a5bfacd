/*
 * Defines the built-in palette for the diff and merge views as ArgbColor values in alpha, red,
 * green, blue order, plus alpha levels from 0 to 255. Most entries have a _DARK counterpart.
 * ColorConfiguration.Create reads only the non-dark fields, and reads them when it runs, so
 * reassigning one of these fields beforehand changes what new configurations get.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public static class DiffMergeDefaultColors
    {
        /// <summary>
        /// Source, base and destination are the three colors a config file may override; these are
        /// their fallbacks.
        /// </summary>
        public static ArgbColor DEFAULT_SOURCE_COLOR = new ArgbColor(255, 180, 205, 230);
        public static ArgbColor DEFAULT_SOURCE_COLOR_DARK = new ArgbColor(255, 47, 92, 184);

        public static ArgbColor DEFAULT_BASE_COLOR = new ArgbColor(255, 255, 225, 148);
        public static ArgbColor DEFAULT_BASE_COLOR_DARK = new ArgbColor(255, 151, 103, 73);

        public static ArgbColor DEFAULT_DESTINATION_COLOR = new ArgbColor(255, 195, 250, 145);
        public static ArgbColor DEFAULT_DESTINATION_COLOR_DARK = new ArgbColor(255, 54, 154, 75);

        /// <summary>
        /// An alpha below 255 makes a color partly transparent.
        /// </summary>
        public static ArgbColor CURRENT_CONFLICT_COLOR = new ArgbColor(230, 210, 190, 200);
        public static ArgbColor CURRENT_CONFLICT_BORDER_COLOR = new ArgbColor(230, 120, 120, 120);
        public static ArgbColor CURRENT_CONFLICT_BORDER_COLOR_DARK = new ArgbColor(255, 61, 119, 194);

        public static ArgbColor DIFFLINES_COLOR = new ArgbColor(240, 128, 128, 128);
        public static ArgbColor DIFFLINES_COLOR_DARK = new ArgbColor(255, 66, 66, 66);
        public static ArgbColor DIFFLINES_MOVE_COLOR = new ArgbColor(100, 171, 134, 206);

        public static ArgbColor COLLAPSED_DIFF_COLOR = new ArgbColor(255, 224, 224, 224);
        public static ArgbColor COLLAPSED_DIFF_COLOR_DARK = new ArgbColor(255, 63, 63, 63);

        public static ArgbColor ADDED_COLOR = new ArgbColor(255, 0, 181, 136);
        public static ArgbColor CHANGED_COLOR = new ArgbColor(255, 6, 150, 185);
        public static ArgbColor DELETED_COLOR = new ArgbColor(255, 228, 70, 2);
        public static ArgbColor MOVED_COLOR = new ArgbColor(255, 154, 107, 252);
        public static ArgbColor MULTIFILE_MOVED_COLOR = new ArgbColor(255, 210, 92, 175);
        public static ArgbColor CURRENT_AUTOMATIC_CONFLICT_COLOR = new ArgbColor(255, 211, 211, 211);

        public static ArgbColor MERGE_AUTOMATIC_CONFLICT_COLOR = new ArgbColor(230, 150, 150, 150);
        public static ArgbColor MERGE_MANUAL_CONFLICT_COLOR = new ArgbColor(230, 200, 100, 100);
        public static ArgbColor MERGE_MANUAL_SOLVED_CONFLICT_COLOR = new ArgbColor(230, 136, 207, 165);
        public static ArgbColor MERGE_MANUAL_SOLVED_CONFLICT_COLOR_DARK = new ArgbColor(255, 70, 140, 97);
        /// <summary>
        /// Alpha 0 makes this fully transparent whatever its channels.
        /// </summary>
        public static ArgbColor EMPTY_COLOR = new ArgbColor(0, 0, 0, 0);

        public static ArgbColor RESOLVED_COLOR = new ArgbColor(255, 0, 222, 0);
        public static ArgbColor UNSELECTED_LINE_COLOR = new ArgbColor(230, 225, 225, 225);
        public static ArgbColor UNRESOLVED_COLOR = new ArgbColor(255, 222, 0, 0);
        public static ArgbColor UNSPECIFIED_ICONTYPE_COLOR = new ArgbColor(255, 255, 0, 0);
        public static ArgbColor TRANSPARENT_MULTIFILE_MOVED_COLOR = new ArgbColor(100, 210, 92, 175);

        /// <summary>
        /// These are alpha levels, not colors: ColorConfiguration's helpers put them in place of a
        /// color's own alpha, and GetCombinedColor uses COMBINED_DIFF_ALPHA for its blend.
        /// </summary>
        public static int COMBINED_DIFF_ALPHA = 150;
        public static int COMBINED_DIFF_ALPHA_DARK = 160;

        public static int DIFF_ALPHA = 90;
        public static int DIFF_ALPHA_DARK = 70;

        /// <summary>
        /// GetInsideDiffColor pairs INSIDE_DIFF_ALPHA with a darkening of 20 per channel.
        /// </summary>
        public static int INSIDE_DIFF_ALPHA = 165;
        public static int INSIDE_DIFF_ALPHA_DARK = 225;

        public static int DELETED_DIFF_ALPHA = 70;
        public static int DELETED_DIFF_ALPHA_DARK = 90;

        public static int MOVED_DIFF_ALPHA = 50;
        public static int MOVED_DIFF_ALPHA_DARK = 70;

        public static int UNSELECTED_DIFF_ALPHA = 100;
        public static int UNSELECTED_DIFF_ALPHA_DARK = 120;
    }
}
