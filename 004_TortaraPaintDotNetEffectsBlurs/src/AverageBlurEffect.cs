/*
 * Exposes one radius setting and renders either the Source layer, when the radius is below 1, or
 * the round-area average built by Transforms.AverageBlur.
 */
using PaintDotNet;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;

namespace Tortara.PaintDotNetEffects.Blurs
{
    [PluginSupportInfo(typeof(AverageBlurEffect))]
    public sealed class AverageBlurEffect : SmartEffect
    {
        private readonly SmartInt32Property _radius;

        private static Translator Translator { get; } = new("Tortara.PaintDotNetEffects.Blurs.Translations.xml");

        protected override Func<int, Func<int, ColorBgra>> LayerToRender
        {
            get
            {
                int radius = _radius;
                return radius < 1 ? Source : SrcArgs.Surface.AverageBlur(radius);
            }
        }

        protected override SmartProperty[] GetProperties() => [_radius];
    }
}
