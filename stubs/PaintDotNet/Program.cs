/*
 * Stands in for Paint.NET as a console host. "list" loads the effect DLLs of a folder, as
 * Paint.NET loads its Effects folder, and prints each effect's menu entry, plug-in information and
 * dialog. "apply" runs one effect on a PNG and writes the result as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using BigGustave;
using PaintDotNet.Effects;

namespace PaintDotNet;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            if (args is ["list", var folder])
            {
                foreach (var effect in LoadEffects(folder))
                    foreach (var line in Describe(effect))
                        Console.WriteLine(line);
                return 0;
            }

            if (args.Length >= 5 && args[0] == "apply")
            {
                Apply(args);
                return 0;
            }

            Console.Error.WriteLine("usage: list <effects folder>");
            Console.Error.WriteLine("       apply <effects folder> \"<effect name>\" <in.png> <out.png> [setting=value ...] [--selection x,y,w,h]... [--primary #AARRGGBB] [--secondary #AARRGGBB]");
            return 2;
        }
        catch (Exception e) when (e is ArgumentException or FormatException or InvalidCastException or OverflowException or IOException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Every public effect class with a parameterless constructor in every DLL of the folder.
    /// </summary>
    public static IEnumerable<Effect> LoadEffects(string folder)
        => Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal)
            .SelectMany(f => Assembly.LoadFrom(Path.GetFullPath(f)).GetExportedTypes())
            .Where(t => !t.IsAbstract && typeof(Effect).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (Effect)Activator.CreateInstance(t));

    public static IEnumerable<string> Describe(Effect effect)
    {
        bool configurable = effect.Options.Flags.HasFlag(EffectFlags.Configurable);
        yield return $"{effect.SubMenuName ?? "(top level)"} > {effect.Name}  [{effect.Category}{(configurable ? ", configurable" : "")}, icon {effect.Image?.Width ?? 0}x{effect.Image?.Height ?? 0}]";

        var infoType = effect.GetType().GetCustomAttribute<PluginSupportInfoAttribute>()?.Type;
        if (infoType != null && Activator.CreateInstance(infoType) is IPluginSupportInfo info)
        {
            yield return $"  {info.DisplayName} {info.Version}, by {info.Author}, {info.Copyright}, {info.WebsiteUri}";
        }

        if (configurable && effect is PropertyBasedEffect propertyBased)
        {
            // The listing passes fixed black and white colours and a 1x1 selection where Paint.NET
            // passes the user's own, so any default an effect takes from them is printed for these
            // values.
            effect.EnvironmentParameters = new(ColorBgra.Black, ColorBgra.White, new PdnRegion([new Rectangle(0, 0, 1, 1)]));
            var props = propertyBased.CreatePropertyCollection();
            var ui = propertyBased.CreateConfigUI(props);
            foreach (var p in props)
            {
                var values = ui.GetPropertyControlValues(p.Name).Select(v => $", {v.Key} {v.Value}");
                var defaultValue = ui.GetPropertyControlType(p.Name) == IndirectUI.PropertyControlType.ColorWheel
                    ? $"#{(int)p.DefaultValue:X8}" : p.DefaultValue;
                yield return $"  setting \"{p.Name}\": {p.ValueType.Name}, default {defaultValue}{(p.Range is null ? "" : ", range " + p.Range)}, {ui.GetPropertyControlType(p.Name)}{string.Concat(values)}";
            }
        }
    }

    private static void Apply(string[] args)
    {
        var effect = LoadEffects(args[1]).FirstOrDefault(e => e.Name == args[2])
            ?? throw new ArgumentException($"No effect named {args[2]} in {args[1]}");
        var settings = new List<KeyValuePair<string, string>>();
        var selection = new List<Rectangle>();
        ColorBgra primary = ColorBgra.Black, secondary = ColorBgra.White;
        for (int i = 5; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--selection":
                    var n = args[++i].Split(',').Select(int.Parse).ToArray();
                    selection.Add(new Rectangle(n[0], n[1], n[2], n[3]));
                    break;
                case "--primary":
                    primary = EffectRunner.ParseColor(args[++i]);
                    break;
                case "--secondary":
                    secondary = EffectRunner.ParseColor(args[++i]);
                    break;
                default:
                    var eq = args[i].IndexOf('=');
                    if (eq < 0)
                        throw new ArgumentException($"Expected setting=value, got {args[i]}");
                    settings.Add(new(args[i][..eq], args[i][(eq + 1)..]));
                    break;
            }
        }

        var result = EffectRunner.Apply(effect, ReadPng(args[3]), settings, selection.ToArray(), primary, secondary);
        WritePng(result, args[4]);
    }

    public static Surface ReadPng(string path)
    {
        var png = Png.Open(path);
        var surface = new Surface(png.Width, png.Height);
        for (int y = 0; y < png.Height; y++)
            for (int x = 0; x < png.Width; x++)
            {
                var p = png.GetPixel(x, y);
                surface[x, y] = ColorBgra.FromBgra(p.B, p.G, p.R, p.A);
            }
        return surface;
    }

    public static void WritePng(Surface surface, string path)
    {
        var builder = PngBuilder.Create(surface.Width, surface.Height, true);
        for (int y = 0; y < surface.Height; y++)
            for (int x = 0; x < surface.Width; x++)
            {
                var c = surface[x, y];
                builder.SetPixel(new Pixel(c.R, c.G, c.B, c.A, false), x, y);
            }
        using var file = File.Create(path);
        builder.Save(file);
    }
}
