/*
 * Holds a colour as float RGBA channels on a 0 to 1 scale. It builds a colour from hue, saturation
 * and lightness, and computes H, S and L back from the stored channels each time they are read.
 */
using System;

namespace CodiceApp
{
    public class ColorRGB
    {
        public float R;
        public float G;
        public float B;
        public float A;

		public ColorRGB(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

	    public static ColorRGB FromHSL(float H, float S, float L)
	    {
		    return FromHSLA(H, S, L, 1f);
	    }

		/// <summary>
		/// H is a fraction of a full turn in [0, 1), and alpha above 1 is clamped to 1. Example: H
		/// 0, S 1, L 0.5 gives v 1 and m 0, then sextant 0 with fract 0, so the result is r 1, g 0,
		/// b 0.
		/// </summary>
		public static ColorRGB FromHSLA(double H, double S, double L, float A)
	    {
			if (A > 1) A = 1f;

			double r, g, b;
			r = L;   // default to gray
			g = L;
			b = L;

			// v becomes the largest channel and m the smallest. A zero v, which is black, keeps
			// the grey values set above.
			double v = (L <= 0.5) ? (L * (1.0 + S)) : (L + S - L * S);

			if (v > 0)
			{
				double m = L + L - v;
				double sv = (v - m) / v;
				H *= 6.0;

				// Each sextant covers 60 degrees of hue. fract is the position inside the sextant
				// and moves one channel between m and v.
				int sextant = (int)H;
				double fract = H - sextant;
				double vsf = v * sv * fract;
				double mid1 = m + vsf;
				double mid2 = v - vsf;

				switch (sextant)
				{
					case 0:
						r = v;
						g = mid1;
						b = m;
						break;
					case 1:
						r = mid2;
						g = v;
						b = m;
						break;
					case 2:
						r = m;
						g = v;
						b = mid1;
						break;
					case 3:
						r = m;
						g = mid2;
						b = v;
						break;
					case 4:
						r = mid1;
						g = m;
						b = v;
						break;
					case 5:
						r = v;
						g = m;
						b = mid2;
						break;
				}
			}
			return new ColorRGB((float)r,(float)g,(float)b, A);
	    }

        /// <summary>
        /// Returns the hue as a fraction of a turn, and 0 for greys. Example: pure green (0, 1, 0)
        /// gives 2 + 0, times 60 is 120 degrees, which returns 1/3.
        /// </summary>
        public float H
        {
            get
            {
                if (R == G && G == B)
                {
                    return 0;
                }

                float hue = 0;
                float max = Math.Max(G, R);
                max = Math.Max(B, max);

                float min = Math.Min(G, R);
                min = Math.Min(B, min);

                float range = max - min;

                if (R == max)
                {
                    hue = (G - B) / range;
                }
                else if (G == max)
                {
                    hue = 2 + (B - R) / range;
                }
                else if (B == max)
                {
                    hue = 4 + (R - G) / range;
                }

                hue *= 60;
                // A red-dominant colour with blue above green gives a negative angle, which is
                // wrapped into the 0 to 360 range.
                if (hue < 0)
                {
                    hue += 360;
                }

                return hue / 360;
            }
        }

        public float S
        {
            get
            {
                float max = Math.Max(G, R);
                max = Math.Max(B, max);

                float min = Math.Min(G, R);
                min = Math.Min(B, min);

                var delta = max - min;

                // Greys have zero saturation, and returning here also avoids a division by zero
                // below.
                if (delta == 0) return delta;
                float l = (max + min) / 2;
                if (l <= 0.5) return (max - min)/(max+min);
                else return (max - min) / (2-max-min);
            }
        }

        public float L
        {
            get
            {
                float max = Math.Max(G, R);
                max = Math.Max(B, max);

                float min = Math.Min(G, R);
                min = Math.Min(B, min);
                return (max + min) / 2;
            }
        }
    }
}
