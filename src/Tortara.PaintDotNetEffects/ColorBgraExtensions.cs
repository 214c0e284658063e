/*
 * Computes a pixel's HSV hue in degrees, from 0 up to but not including 360. It uses only the
 * largest and smallest of the three color channels. Alpha is ignored, and gray pixels give 0.
 */
using PaintDotNet;

namespace Tortara.PaintDotNetEffects
{
    public static class ColorBgraExtensions
    {
        public static double Hue(this ColorBgra c)
        {
            int blue = c.B;
            int green = c.G;
            int red = c.R;
            int maxcolor, t, mincolor;
            if (blue > green)
            {
                maxcolor = blue;
                t = green;

            }
            else
            {
                maxcolor = green;
                t = blue;
            }

            // t already holds the smaller of blue and green, so after this branch and the next
            // check, mincolor is the least of all three channels.
            if (maxcolor < red)
            {
                mincolor = maxcolor;
                maxcolor = red;
            }
            else
            {
                mincolor = red;
            }

            if (t < mincolor)
            {
                mincolor = t;
            }
            // Example: R=255, G=128, B=0 gives max 255 and min 0, so f is 60/255 and the hue is
            // 128*60/255, about 30.1 degrees.
            double f = 60.0 / (maxcolor - mincolor);
            if (maxcolor == mincolor)
                return 0;
            double h;
            if (maxcolor == red)
            {
                h = f * (green - blue);
                if (h < 0.0)
                {
                    h += 360;
                }
            }
            else if (maxcolor == green)
            {
                h = f * (blue - red) + 120;
            }
            else
            {
                h = f * (red - green) + 240;
            }
            return h;
        }
    }
}
