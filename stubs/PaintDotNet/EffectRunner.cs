/*
 * Stands in for the part of Paint.NET that runs an effect: it builds the effect's settings from
 * their defaults and the given values, tells it the colours and the selection, sets it up, and
 * renders it over the selection's rectangles. Outside the selection the destination keeps the
 * source. The console host and the tests both run effects through here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet;

public static class EffectRunner
{
    private const int StripHeight = 16;

    /// <summary>
    /// Settings are given as text: numbers in the invariant culture, true or false, and colours
    /// as #RRGGBB or #AARRGGBB. No selection means the whole image.
    /// </summary>
    public static Surface Apply(Effect effect, Surface source, IEnumerable<KeyValuePair<string, string>> settings,
        Rectangle[] selection, ColorBgra primaryColor, ColorBgra secondaryColor)
    {
        if (selection.Length == 0)
            selection = [source.Bounds];
        effect.EnvironmentParameters = new(primaryColor, secondaryColor, new PdnRegion(selection));
        effect.Services = new ConsoleShellService();

        EffectConfigToken token = null;
        if (effect is PropertyBasedEffect propertyBased)
        {
            var props = propertyBased.CreatePropertyCollection();
            var ui = propertyBased.CreateConfigUI(props);
            foreach (var (name, text) in settings)
            {
                var property = props[name] ?? throw new ArgumentException($"{effect.Name} has no setting named {name}");
                property.Value = Parse(property, ui.GetPropertyControlType(name), text);
            }
            token = new PropertyBasedEffectConfigToken(props);
        }
        else if (settings.Any())
        {
            throw new ArgumentException($"{effect.Name} has no settings");
        }

        var destination = new Surface(source.Width, source.Height);
        destination.CopySurface(source, [source.Bounds], 0, 1);
        var dstArgs = new RenderArgs(destination);
        var srcArgs = new RenderArgs(source);
        effect.SetRenderInfo(token, dstArgs, srcArgs);

        if (effect.Options.RenderingSchedule == EffectRenderingSchedule.DrawAndFinish)
        {
            effect.Render(token, dstArgs, srcArgs, selection, 0, selection.Length);
        }
        else
        {
            var strips = selection.SelectMany(r => Enumerable.Range(0, (r.Height + StripHeight - 1) / StripHeight)
                .Select(i => Rectangle.FromLTRB(r.Left, r.Top + i * StripHeight, r.Right, Math.Min(r.Bottom, r.Top + (i + 1) * StripHeight))))
                .ToArray();
            for (int i = 0; i < strips.Length; i++)
                effect.Render(token, dstArgs, srcArgs, strips, i, 1);
        }

        return destination;
    }

    public static ColorBgra ParseColor(string text)
    {
        var digits = text.TrimStart('#');
        var bgra = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ColorBgra.FromUInt32(digits.Length == 6 ? bgra | 0xff000000 : bgra);
    }

    private static object Parse(Property property, PropertyControlType controlType, string text)
    {
        if (controlType == PropertyControlType.ColorWheel)
        {
            // A colour wheel edits an Int32 property holding the colour's bits; one without alpha
            // takes the colour bits alone.
            var color = ParseColor(text).Bgra;
            return (int)(((Int32Property)property).MaxValue == 0xffffff ? color & 0xffffff : color);
        }

        return Convert.ChangeType(text, property.ValueType, CultureInfo.InvariantCulture);
    }
}
