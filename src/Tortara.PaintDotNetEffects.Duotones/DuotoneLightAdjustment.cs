/*
 * Light-mixing duotone adjustment: each render builds the AdditiveDuotone pixel function from two
 * colour properties whose defaults come from the editor's primary and secondary colours.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using System;

namespace Tortara.PaintDotNetEffects.Duotones
{
	[PluginSupportInfo(typeof(DuotoneLightAdjustment))]
	[EffectCategory(EffectCategory.Adjustment)]
	public class DuotoneLightAdjustment : SmartAdjustment
	{
		private static Translator Translator { get; } = new("Tortara.PaintDotNetEffects.Duotones.Translations.xml");

		private readonly SmartColorProperty color1 = new(Translator.Get("Light Color 1"), false), color2 = new(Translator.Get("Light Color 2"), false);

		public DuotoneLightAdjustment()
			: base(Translator.Get("Duotone Light"), Properties.Resources.DuotoneLightImage, EffectFlags.Configurable)
		{
		}

		/// <summary>
		/// A new function is built from the current colours each time it is read.
		/// </summary>
		protected override Func<ColorBgra, ColorBgra> AdjustmentToRender
		{
			get
			{
				return Adjustments.AdditiveDuotone(color1, color2);
			}
		}

		protected override SmartProperty[] GetProperties()
		{
			// The brighter palette colour becomes color1.
			if (EnvironmentParameters.PrimaryColor.GetIntensity() < EnvironmentParameters.SecondaryColor.GetIntensity())
			{
				color1.DefaultValue = EnvironmentParameters.SecondaryColor;
				color2.DefaultValue = EnvironmentParameters.PrimaryColor;
			}
			else
			{
				color1.DefaultValue = EnvironmentParameters.PrimaryColor;
				color2.DefaultValue = EnvironmentParameters.SecondaryColor;
			}
			// Black adds no light and two blacks give an all-black image, so black defaults are
			// replaced by white or a fixed colour.
			if ((color1.DefaultValue.Bgra & 0xffffff) == 0)
			{
				color1.DefaultValue = ColorBgra.White;
			}
			if ((color2.DefaultValue.Bgra & 0xffffff) == 0)
			{
				color2.DefaultValue = ColorBgra.FromUInt32(0xff7f6231);
			}
			return new SmartProperty[] { color1, color2 };
		}
	}
}
