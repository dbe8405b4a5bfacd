/*
 * Produces a list of steps colors running from initialColor to finalColor. The two ends are the
 * given colors unchanged, and each inner entry is picked from a table of up to 255 evenly
 * interpolated colors with alpha 255.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class ColorGradient
    {
        public static List<ArgbColor> GetGradients(
            ArgbColor initialColor, ArgbColor finalColor, int steps)
        {
            List<ArgbColor> colorBaseList = CreateColorList(
                steps > MAX_GRADIENT_COLORS ? MAX_GRADIENT_COLORS : steps,
                initialColor,
                finalColor);

            List<ArgbColor> result = new List<ArgbColor>(steps);
            if (steps == 1)
            {
                result.Add(finalColor);
                return result;
            }

            result.Add(initialColor);
            // Only indexes 1 to steps-2 are filled here, so with steps 2 the list is just the two
            // end colors; steps 1 returned only finalColor above.
            for (int i = 1; i < steps - 1; i++)
            {
                result.Add(GetColorByIndex(
                    i, colorBaseList, steps));
            }

            result.Add(finalColor);
            return result;
        }

        static ArgbColor GetColorByIndex(
            int index, List<ArgbColor> colorBaseList, int steps)
        {
            // Scales the position into the table. With steps 5 the table has 5 entries, and
            // indexes 1, 2 and 3 map to round(0.8), round(1.6) and round(2.4), that is, entries 1,
            // 2 and 2.
            int colorBaseIndex = (int)Math.Round((double)index / steps * (colorBaseList.Count - 1));
            return colorBaseList[colorBaseIndex];
        }

        static List<ArgbColor> CreateColorList(
            int totalGradienColors, ArgbColor initialColor, ArgbColor finalColor)
        {
            List<ArgbColor> resultColorList = new List<ArgbColor>(totalGradienColors);

            for (int i = 0; i < totalGradienColors; i++)
            {
                int red = Interpolate(initialColor.R, finalColor.R, i, totalGradienColors);
                int green = Interpolate(initialColor.G, finalColor.G, i, totalGradienColors);
                int blue = Interpolate(initialColor.B, finalColor.B, i, totalGradienColors);
                
                resultColorList.Add(new ArgbColor(MAX_COLOR_VALUE, red, green, blue));
            }

            return resultColorList;
        }

        /// <summary>
        /// Integer division truncates toward zero, and step never reaches maxStep, so the table
        /// stops short of end: Interpolate(0, 255, 1, 5) is 51.
        /// </summary>
        static int Interpolate(int begin, int end, int step, int maxStep)
        {
            return begin + (((end - begin) * step) / maxStep);
        }

        const int MAX_GRADIENT_COLORS = 255;
        const int MAX_COLOR_VALUE = 255;
    }
}
