/*
 * Renders a four-corner color gradient as a Paint.NET render effect. The four corner colors, two
 * midpoint sliders and a dithering switch are the effect's properties, and GetProperties seeds the
 * corner defaults from the primary and secondary colors. LayerToRender returns a row-to-column
 * function. For each row it blends the left and right edge colors vertically, then each pixel
 * blends those two horizontally, with Factor bending the blend so the chosen midpoint gets an even
 * mix. With dithering on, each pixel's rounding error is carried to the next pixel in the row,
 * starting from a random offset per row.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects;

namespace Tortara.PaintDotNetEffects.Gradient
{
    using Layer = System.Func<int, System.Func<int, ColorBgra>>;

    [PluginSupportInfo(typeof(GradientEffect))]
    public class GradientEffect : SmartEffect
    {
        private SmartColorProperty topLeft;
        private SmartColorProperty topRight;
        private SmartColorProperty bottomLeft;
        private SmartColorProperty bottomRight;
        /// <summary>
        /// The midpoint sliders range from -1 to 1 and are mapped to 0..1 before use; 0 maps to
        /// 0.5, which Factor treats as a plain linear blend.
        /// </summary>
        private SmartDoubleProperty horizontalMidpoint;
        private SmartDoubleProperty verticalMidpoint;
        private SmartBooleanProperty useDithering;

        public GradientEffect()
            : base("Gradient", null, "Render", EffectFlags.Configurable)
        {
            this.topLeft = new SmartColorProperty("Top Left");
            this.topRight = new SmartColorProperty("Top Right");
            this.bottomLeft = new SmartColorProperty("Bottom Left");
            this.bottomRight = new SmartColorProperty("Bottom Right");
            this.horizontalMidpoint = new SmartDoubleProperty("Horizontal Midpoint") { MinValue = -1, MaxValue = 1 };
            this.verticalMidpoint = new SmartDoubleProperty("Vertical Midpoint") { MinValue = -1, MaxValue = 1 };
            this.useDithering = new SmartBooleanProperty("Use Dithering") { DefaultValue = true };
        }

        protected override Layer LayerToRender
        {
            get
            {
                if (useDithering.Value)
                {
                    // Maps the slider to a fraction of the image: a slider value of 0.5 gives
                    // 0.75, so the row three quarters of the way down mixes top and bottom
                    // equally.
                    double vm = ((double)this.verticalMidpoint + 1) / 2d;
                    double m = ((double)this.horizontalMidpoint + 1) / 2d;
                    var height = SrcArgs.Height;
                    var width = SrcArgs.Width;
                    // The fixed seed makes the sequence of row offsets repeat each time this
                    // property is read.
                    var random = new System.Random(0);
                    // The horizontal factor depends only on x, so it is computed once per column
                    // here rather than once per pixel.
                    var xfactors = new float[width];
                    for (int i = 0; i < xfactors.Length; i++)
                        xfactors[i] = (float)Factor(i, width, m);
                    return new Layer(y =>
                    {
                        // Blends top toward bottom for this row, separately for the left and right
                        // edges; the pixels then blend between these two edge colors.
                        double factor = Factor(y, height, vm);
                        double inverseFactor = 1 - factor;
                        double leftR = this.topLeft.Value.R * inverseFactor + this.bottomLeft.Value.R * factor;
                        double leftG = this.topLeft.Value.G * inverseFactor + this.bottomLeft.Value.G * factor;
                        double leftB = this.topLeft.Value.B * inverseFactor + this.bottomLeft.Value.B * factor;
                        double rightR = this.topRight.Value.R * inverseFactor + this.bottomRight.Value.R * factor;
                        double rightG = this.topRight.Value.G * inverseFactor + this.bottomRight.Value.G * factor;
                        double rightB = this.topRight.Value.B * inverseFactor + this.bottomRight.Value.B * factor;
                        // The starting error lies in [-0.5, 0.5) and is the same for all three
                        // channels, so rows do not all begin with the same rounding.
                        double errorR = random.NextDouble() - .5, errorG = errorR, errorB = errorR;
                        var localxfactors = xfactors;
                        return x =>
                        {
                            double f = localxfactors[x];
                            double inverseF = 1 - f;
                            double color_rd = leftR * inverseF + rightR * f + errorR;
                            double color_gd = leftG * inverseF + rightG * f + errorG;
                            double color_bd = leftB * inverseF + rightB * f + errorB;
                            // Adding 0.5 before the byte cast rounds non-negative values to the
                            // nearest integer.
                            var c = new ColorBgra
                            {
                                B = (byte)(color_bd + .5),
                                G = (byte)(color_gd + .5),
                                R = (byte)(color_rd + .5),
                                A = 255
                            };
                            // The remainder lost to rounding is added to the next pixel in the
                            // row: 100.3 becomes 100 and carries 0.3, so the next value of 100.3
                            // becomes 100.6 and rounds to 101.
                            errorR = color_rd - c.R;
                            errorG = color_gd - c.G;
                            errorB = color_bd - c.B;
                            return c;
                        };
                    });
                }
                else
                {
                    // The same bilinear blend as the dithered branch, but each channel is simply
                    // rounded with no error carried between pixels.
                    double vm = ((double)this.verticalMidpoint + 1) / 2;
                    double m = ((double)this.horizontalMidpoint + 1) / 2d;
                    var height = SrcArgs.Height;
                    var width = SrcArgs.Width;
                    var xfactors = new float[width];
                    for (int i = 0; i < xfactors.Length; i++)
                        xfactors[i] = (float)Factor(i, width, m);
                    return new Layer(y =>
                    {
                        double factor = Factor(y, height, vm);
                        double inverseFactor = 1 - factor;
                        double leftR = this.topLeft.Value.R * inverseFactor + this.bottomLeft.Value.R * factor;
                        double leftG = this.topLeft.Value.G * inverseFactor + this.bottomLeft.Value.G * factor;
                        double leftB = this.topLeft.Value.B * inverseFactor + this.bottomLeft.Value.B * factor;
                        double rightR = this.topRight.Value.R * inverseFactor + this.bottomRight.Value.R * factor;
                        double rightG = this.topRight.Value.G * inverseFactor + this.bottomRight.Value.G * factor;
                        double rightB = this.topRight.Value.B * inverseFactor + this.bottomRight.Value.B * factor;
                        var localxfactors = xfactors;
                        return x =>
                        {
                            double f = localxfactors[x];
                            double inverseF = 1 - f;
                            return new ColorBgra
                            {
                                B = (byte)(leftB * inverseF + rightB * f + .5),
                                G = (byte)(leftG * inverseF + rightG * f + .5),
                                R = (byte)(leftR * inverseF + rightR * f + .5),
                                A = 255
                            };
                        };
                    });
                }
            }
        }

        /// <summary>
        /// Corner defaults are set from the current primary color for the top corners and the
        /// secondary color for the bottom corners before the property list is returned.
        /// </summary>
        protected override SmartProperty[] GetProperties()
        {
            this.topLeft.DefaultValue = EnvironmentParameters.PrimaryColor;
            this.topRight.DefaultValue = EnvironmentParameters.PrimaryColor;
            this.bottomLeft.DefaultValue = EnvironmentParameters.SecondaryColor;
            this.bottomRight.DefaultValue = EnvironmentParameters.SecondaryColor;
            return new SmartProperty[]{ this.topLeft, this.topRight,this.bottomLeft,this.bottomRight,this.horizontalMidpoint,this.verticalMidpoint,this.useDithering };
        }

        /// <summary>
        /// Maps position x out of max to a blend weight from 0 toward 1. It uses two quadratic
        /// pieces that meet at weight 0.5 where x/max equals m. For example, with m = 0.75 and
        /// x/max = 0.375, f = 1/3 and the result is (1/6 + 1/3) * 0.375 = 0.1875.
        /// </summary>
        static double Factor(int x, int max, double m)
        {
            double dist = (double)x / max;
            if (m == 0.5)
                return dist;
            // An m of 0 gets its own formula because the first piecewise branch divides by m.
            if (m == 0)
                return (-.5 * dist + 1) * dist + .5;
            // This piece runs from 0 at dist 0 up to exactly 0.5 at dist m.
            if (dist <= m)
            {
                double f = (m - .5) / m;
                return (f * dist / m + 1 - 2 * f) * dist;
            }
            else
            {
                // This piece passes through 0.5 at dist m and reaches 1 at dist 1. It only runs
                // for m below 1, because x is less than max and so dist stays below 1.
                double f = (m - .5) / ((m - 1) * (m - 1));
                double d = 1 - 2 * m * f;
                double c = 1 - f - d;
                return (f * dist + d) * dist + c;
            }
        }
    }
}
