/*
 * Holds a color as four integer channels (alpha, red, green, blue) and compares colors by value.
 * The fields are set only in the constructors, so the color-picking classes can hand out shared
 * instances without callers changing them.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout.Drawing.Colors
{
    public class ArgbColor
    {
        public int A { get { return mAlpha; } }
        public int R { get { return mRed; } }
        public int G { get { return mGreen; } }
        public int B { get { return mBlue; } }

        public ArgbColor(int alpha, int red, int green, int blue)
        {
            mAlpha = alpha;
            mRed = red;
            mGreen = green;
            mBlue = blue;
        }

        /// <summary>
        /// Opaque color: alpha is fixed at 255.
        /// </summary>
        public ArgbColor(int red, int green, int blue)
        {
            mAlpha = 255;
            mRed = red;
            mGreen = green;
            mBlue = blue;
        }

        public override bool Equals(object obj)
        {
            // This is a reference comparison, because the class does not overload ==. It returns
            // early when given the same instance.
            if (this == obj)
                return true;

            if (!(obj is ArgbColor))
                return false;

            ArgbColor other = (ArgbColor)obj;

            if (other.A != A) return false;
            if (other.R != R) return false;
            if (other.G != G) return false;
            if (other.B != B) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Equal colors have equal channels and therefore equal products, which keeps this
            // consistent with Equals.
            return A.GetHashCode() * R.GetHashCode() * G.GetHashCode() * B.GetHashCode();
        }

        int mAlpha;
        int mRed;
        int mGreen;
        int mBlue;
    }
}
