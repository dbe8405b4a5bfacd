/*
 * Holds one color as four integer channels (alpha, red, green and blue) with value equality, so
 * two instances with the same channels compare and hash alike. GetColor unpacks a packed 32-bit
 * ARGB integer into one.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class ArgbColor
    {
        int mAlpha;
        int mRed;
        int mGreen;
        int mBlue;

        public int A {
            get { return mAlpha; }
        }

        public int R {
            get { return mRed; }
        }

        public int G {
            get { return mGreen; }
        }

        public int B {
            get { return mBlue; }
        }

        public ArgbColor(int alpha, int red, int green, int blue)
        {
            mAlpha = alpha;
            mRed = red;
            mGreen = green;
            mBlue = blue;
        }

        /// <summary>
        /// Each shift brings one byte to the bottom and the 0xff mask keeps only that byte, so sign
        /// extension of a negative argb does not leak into a channel: 0xFF3366CC gives A 255, R 51,
        /// G 102, B 204.
        /// </summary>
        public static ArgbColor GetColor(int argb)
        {
            int alpha = 0xff & (argb >> 24);
            int red = 0xff & (argb >> 16);
            int green = 0xff & (argb >> 8);
            int blue = 0xff & argb;

            return new ArgbColor(alpha, red, green, blue);
        }

        public override int GetHashCode()
        {
            int hashcode = A.GetHashCode();
            hashcode = (hashcode * 397) ^ R.GetHashCode();
            hashcode = (hashcode * 397) ^ G.GetHashCode();
            hashcode = (hashcode * 397) ^ B.GetHashCode();
            return hashcode;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ArgbColor;
            if (other == null)
                return false;

            return A == other.A &&
                R == other.R &&
                G == other.G &&
                B == other.B;
        }
    }
}
