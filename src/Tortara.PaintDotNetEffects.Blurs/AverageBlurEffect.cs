/*
 * Exposes one radius setting and renders either the Source layer, when the radius is below 1, or
 * the round-area average built by Transforms.AverageBlur.
 */
using PaintDotNet;
using PaintDotNet.Effects;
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

        public AverageBlurEffect()
            : base(Translator.Get("Average Blur"), Properties.Resources.AverageBlurImage, Translator.Get("Blurs"), EffectFlags.Configurable)
        {
            _radius = new(Translator.Get("Radius")) { MaxValue = byte.MaxValue, DefaultValue = 5 };
        }

        protected override Func<int, Func<int, ColorBgra>> LayerToRender
        {
            get
            {
                // Reading the setting once keeps the check and the blur working on the same radius
                // value.
                int radius = _radius;
                // A radius below 1 returns the Source layer unchanged. Otherwise the whole surface
                // goes to AverageBlur, which returns a function of y that returns a function of x;
                // e.g. radius 5 averages the round area within five pixels.
                return radius < 1 ? Source : SrcArgs.Surface.AverageBlur(radius);
            }
        }

        /// <summary>
        /// The radius is the only setting this effect returns.
        /// </summary>
        protected override SmartProperty[] GetProperties() => [_radius];
    }
}
