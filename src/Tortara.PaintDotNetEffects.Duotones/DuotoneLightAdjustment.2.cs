/*
 * A Paint.NET adjustment that recolors an image with two chosen colors mixed as light.
 * GetProperties sets both color properties to default to the palette's primary and secondary
 * colors. AdjustmentToRender passes their current values to AdditiveDuotone.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using System.Drawing;
using Tortara.PaintDotNetEffects.Duotones.Properties;

namespace Tortara.PaintDotNetEffects.Duotones
{
    [PluginSupportInfo(typeof(DuotoneLightAdjustment))]
    [EffectCategory(EffectCategory.Adjustment)]
    public class DuotoneLightAdjustment : SmartAdjustment
    {
        private SmartColorProperty color1 = new SmartColorProperty("Color 1");
        private SmartColorProperty color2 = new SmartColorProperty("Color 2");

        public DuotoneLightAdjustment()
            : base("Duotone Light", Resources.DuotoneLightImage, EffectFlags.Configurable)
        {
        }

        protected override Adjustment AdjustmentToRender
        {
            get
            {
                // Each read of this property builds a new mapping from the current colors.
                return Adjustments.AdditiveDuotone(color1, color2);
            }
        }

        protected override SmartProperty[] GetProperties()
        {
            color1.DefaultValue = EnvironmentParameters.PrimaryColor;
            color2.DefaultValue = EnvironmentParameters.SecondaryColor;

            return new SmartProperty[] { color1, color2 };
        }
    }
}
