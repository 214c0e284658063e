/*
 * Ink-mixing duotone adjustment: each render builds a SubtractiveDuotone pixel routine from two
 * colour properties whose defaults come from the editor's palette.
 */
using PaintDotNet;
using PaintDotNet.Effects;

namespace Tortara.PaintDotNetEffects.Duotones
{
	[PluginSupportInfo(typeof(DuotonePaintAdjustment))]
	[EffectCategory(EffectCategory.Adjustment)]
	public class DuotonePaintAdjustment : SmartAdjustment2
	{
		private static Translator Translator { get; } = new("Tortara.PaintDotNetEffects.Duotones.Translations.xml");

		private readonly SmartColorProperty color1 = new(Translator.Get("Ink Color 1"), false), color2 = new(Translator.Get("Ink Color 2"), false);

		public DuotonePaintAdjustment()
			: base(Translator.Get("Duotone Ink"), Properties.Resources.DuotonePaintImage, EffectFlags.Configurable)
		{

		}

		/// <summary>
		/// The routine is rebuilt from the current colours each time this is read.
		/// </summary>
		protected override Adjustment2 AdjustmentToRender
		{
			get
			{
				return Adjustments.SubtractiveDuotone(color1, color2);
			}
		}

		protected override SmartProperty[] GetProperties()
		{
			// The darker palette colour becomes color1, the reverse of the light adjustment.
			if (EnvironmentParameters.PrimaryColor.GetIntensity() > EnvironmentParameters.SecondaryColor.GetIntensity())
			{
				color1.DefaultValue = EnvironmentParameters.SecondaryColor;
				color2.DefaultValue = EnvironmentParameters.PrimaryColor;
			}
			else
			{
				color1.DefaultValue = EnvironmentParameters.PrimaryColor;
				color2.DefaultValue = EnvironmentParameters.SecondaryColor;
			}
			// White inverts to black, which the additive step treats as contributing nothing, so
			// white defaults are replaced by black or a fixed colour.
			if ((color1.DefaultValue.Bgra & 0xffffff) == 0xffffff)
			{
				color1.DefaultValue = ColorBgra.Black;
			}
			if ((color2.DefaultValue.Bgra & 0xffffff) == 0xffffff)
			{
				color2.DefaultValue = ColorBgra.FromUInt32(0xff7f6231);
			}
			return new SmartProperty[] { color1, color2 };
		}

	}
}
