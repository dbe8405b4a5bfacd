/*
 * Clamps value into the range minimum to maximum. The minimum test runs first, so it wins if
 * minimum exceeds maximum.
 */
namespace Codice.Utils
{
    public static class MathExtensions
    {
        public static int Clamp(int value, int minimum, int maximum)
        {
            if (value < minimum)
                return minimum;

            if (value > maximum)
                return maximum;

            return value;
        }
    }
}
