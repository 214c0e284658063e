/*
 * Blurs each pixel by averaging only those neighbours in a round area whose colour lies within a
 * squared distance of its own, and the strength setting sets that distance. LayerToRender picks
 * one of three results: the Source layer, the plain Transforms.AverageBlur, or SmartBlur.
 * SmartBlur works out the circle and the threshold once, then returns a function of y that returns
 * a function of x.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;

namespace Tortara.PaintDotNetEffects.Blurs
{
    [PluginSupportInfo(typeof(SmartBlurEffect))]
    public class SmartBlurEffect : SmartEffect
    {
        private readonly SmartInt32Property _radius;
        private readonly SmartDoubleProperty _strength;
        private static Translator Translator { get; } = new("Tortara.PaintDotNetEffects.Blurs.Translations.xml");

        public SmartBlurEffect()
            : base(Translator.Get("Smart Blur"), Properties.Resources.SmartBlurImage, Translator.Get("Blurs"), EffectFlags.Configurable)
        {
            _radius = new(Translator.Get("Radius")) { MaxValue = byte.MaxValue, DefaultValue = 5 };
            _strength = new(Translator.Get("Strength")) { MaxValue = 1, DefaultValue = 0.5 };
        }

        protected override Func<int, Func<int, ColorBgra>> LayerToRender
        {
            get
            {
                int radius = _radius;
                double strength = _strength;
                // With strength 1 the threshold is 260100, which equals 4 × 255², the largest
                // DistSquare that four byte channels can give. Every neighbour would then pass, so
                // the plain average gives the same result.
                return radius < 1 || strength <= 0 ? Source :
                    strength >= 1 ? SrcArgs.Surface.AverageBlur(radius) :
                    SmartBlur(radius, strength);
            }
        }

        protected override SmartProperty[] GetProperties() => [_radius, _strength];

        private unsafe Func<int, Func<int, ColorBgra>> SmartBlur(int radius, double strength)
        {
            Surface source = SrcArgs.Surface;
            byte[] circle = Algorithms.CalculateCircle(radius);
            // The threshold grows with the square of strength; e.g. 0.5 gives 0.25 × 260100 =
            // 65025, so a neighbour differing by 255 in only one channel still counts.
            int strengthi = (int)(strength * strength * 260100);

            return y =>
            {
                ColorBgra* pSource = source.GetRowPointerUnchecked(y);
                return x =>
                {
                    int total = 0;
                    VectorInt totalColor = VectorInt.Zero;
                    int xMax = source.Width - 1;

                    // At n = 0 the centre pixel is read again with distance 0, so total is at
                    // least 1 and the division below never divides by zero.
                    VectorInt sourceColor = new(&pSource[x]);

                    for (int n = -radius; n <= radius; n++)
                    {
                        ColorBgra* row = source.GetRowPointerUnchecked(Transforms.Clamp(y + n, source.Height));
                        VectorInt color = new(&row[x]);
                        if (sourceColor.DistSquare(color) <= strengthi)
                        {
                            totalColor += color;
                            total++;
                        }
                        for (int i = circle[Math.Abs(n)]; i > 0; i--)
                        {
                            // Columns past either side are pinned to the edge pixel, so edge
                            // pixels can be compared and counted more than once.
                            color = new(&row[Math.Max(x - i, 0)]);
                            if (sourceColor.DistSquare(color) <= strengthi)
                            {
                                totalColor += color;
                                total++;
                            }
                            color = new(&row[Math.Min(x + i, xMax)]);
                            if (sourceColor.DistSquare(color) <= strengthi)
                            {
                                totalColor += color;
                                total++;
                            }
                        }
                    }

                    Vector result = totalColor.ToVector() / total;
                    return ColorBgra.FromUInt32(result.ToBgraUInt32());
                };
            };
        }
    }
}
