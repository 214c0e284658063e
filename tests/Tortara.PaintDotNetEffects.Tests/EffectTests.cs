/*
 * Checks each effect by running it through Runner.Apply on small surfaces built in code, then
 * comparing the packed BGRA values read back with Pixels or the surface indexer. Arguments
 * containing '=' are settings and the others are selection rectangles, so a test only spells out
 * the settings it varies. The helpers Square, Shadow and Grid fix one input and a base set of
 * settings for the drop shadow and grid tests. The update-check test depends on UpdateServer,
 * which counts every request the process sends and signals after the first answer.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using PaintDotNet;
using PaintDotNet.IndirectUI;
using Tortara.PaintDotNetEffects.Blurs;
using Tortara.PaintDotNetEffects.DropShadow;
using Tortara.PaintDotNetEffects.Duotones;
using Tortara.PaintDotNetEffects.Gradient;
using Tortara.PaintDotNetEffects.Grid;
using Tortara.PaintDotNetEffects.ObjectAlign;
using Xunit;

namespace Tortara.PaintDotNetEffects.Tests;

public class EffectTests
{
    /// <summary>
    /// Packed as ColorBgra.Bgra values with alpha in the top byte, then red, green and blue, so
    /// 0xffff0000 is opaque red.
    /// </summary>
    private const uint Red = 0xffff0000, Blue = 0xff0000ff, Black = 0xff000000, White = 0xffffffff;

    /// <summary>
    /// Indexed [x, y] like the surface itself, so two results can be compared element by element
    /// with Assert.Equal.
    /// </summary>
    private static uint[,] Pixels(Surface s)
    {
        var result = new uint[s.Width, s.Height];
        for (int y = 0; y < s.Height; y++)
            for (int x = 0; x < s.Width; x++)
                result[x, y] = s[x, y].Bgra;
        return result;
    }

    /// <summary>
    /// Counts pixels whose alpha byte is not zero, so any trace of partial alpha counts as visible
    /// and only fully clear pixels do not.
    /// </summary>
    private static int CountVisible(Surface s) => Pixels(s).Cast<uint>().Count(p => p >> 24 != 0);

    [Fact]
    public void DuotoneLightMixesTheTwoLights()
    {
        // With pure red and pure green lights, the expected values keep each source pixel's red
        // and green, drop its blue, and keep the third pixel's 0x40 alpha.
        var source = Runner.Image(3, 1, (x, y) => new uint[] { 0xff1e0080, White, 0x40646464 }[x]);

        var result = Runner.Apply(new DuotoneLightAdjustment(), source, "Light Color 1=#FF0000", "Light Color 2=#00FF00");

        Assert.Equal(new uint[] { 0xff1e0000, 0xffffff00, 0x40646400 }, Enumerable.Range(0, 3).Select(x => result[x, 0].Bgra));
    }

    [Fact]
    public void DuotoneInkMixesTheTwoInks()
    {
        var source = Runner.Image(3, 1, (x, y) => new[] { Black, White, 0xff646464 }[x]);

        // With cyan and magenta inks, black is expected to become blue, white to stay white, and
        // the 0x64 grey to keep its red and green while its blue rises to 0xff.
        var result = Runner.Apply(new DuotonePaintAdjustment(), source, "Ink Color 1=#00FFFF", "Ink Color 2=#FF00FF");

        Assert.Equal(new uint[] { Blue, White, 0xff6464ff }, Enumerable.Range(0, 3).Select(x => result[x, 0].Bgra));
    }

    [Fact]
    public void DuotoneDialogShowsColourWheelsBrighterColourFirstAndNoBlack()
    {
        // Environment colours are set before the property collection is built, because the
        // defaults checked below come from them: the first light takes the non-black secondary
        // colour 0x336699, not the black primary.
        var effect = new DuotoneLightAdjustment
        {
            EnvironmentParameters = new(ColorBgra.Black, ColorBgra.FromUInt32(0xff336699), new PdnRegion([new Rectangle(0, 0, 1, 1)])),
        };

        var props = effect.CreatePropertyCollection();
        var ui = effect.CreateConfigUI(props);

        Assert.Equal(["Light Color 1", "Light Color 2"], props.Select(p => p.Name));
        Assert.All(props, p => Assert.Equal(PropertyControlType.ColorWheel, ui.GetPropertyControlType(p.Name)));
        Assert.Equal(0x336699, props["Light Color 1"].DefaultValue);
        Assert.Equal(0x7f6231, props["Light Color 2"].DefaultValue);
    }

    [Fact]
    public void PluginInformationNamesEachEffect()
    {
        // Fails with a NullReferenceException rather than an assertion if GridEffect carries no
        // PluginSupportInfoAttribute.
        var infoType = typeof(GridEffect).GetCustomAttribute<PluginSupportInfoAttribute>().Type;
        var info = (IPluginSupportInfo)Activator.CreateInstance(infoType);

        Assert.Equal("Grid, from Alex Sample's Paint.NET Effects", info.DisplayName);
        Assert.Equal(new Version(4, 3, 2, 0), info.Version);
    }

    [Fact]
    public void UpdateCheckReadsTheVersionDocumentOncePerProcess()
    {
        // Two different effects run, yet exactly one request is expected, so the check must not
        // repeat per effect; the wait covers the request being sent on another thread.
        var source = Runner.Image(2, 2, (x, y) => Black);

        Runner.Apply(new AverageBlurEffect(), source);
        Runner.Apply(new GridEffect(), source);

        Assert.True(UpdateServer.Asked.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("GET http://www.effects.example/paintdotnet/currentversion HTTP/1.1", UpdateServer.FirstRequestLine);
        Assert.Equal(1, UpdateServer.Requests);
    }

    /// <summary>
    /// Expected top-left of the 3x2 shape in the selection x 5..24, y 4..15. Right is 5 + 20 - 3 =
    /// 22, bottom is 4 + 12 - 2 = 14, horizontal centre is 5 + (20 - 3) / 2 = 13 with the half
    /// dropped, and vertical centre is 4 + (12 - 2) / 2 = 9; an axis not aligned keeps 12 or 6.
    /// </summary>
    public static TheoryData<Type, int, int> Alignments => new()
    {
        { typeof(LeftAlignEffect), 5, 6 },
        { typeof(RightAlignEffect), 22, 6 },
        { typeof(TopAlignEffect), 12, 4 },
        { typeof(BottomAlignEffect), 12, 14 },
        { typeof(CenterHorizontalAlignEffect), 13, 6 },
        { typeof(CenterVerticalAlignEffect), 12, 9 },
        { typeof(CenterBothAlignEffect), 13, 9 },
    };

    [Theory]
    [MemberData(nameof(Alignments))]
    public void AlignMovesTheShapeInsideTheSelection(Type effectType, int left, int top)
    {
        // A 3x2 shape at (12, 6) in the selection x 5..24, y 4..15; a marker outside it stays.
        var source = Runner.Image(30, 20, (x, y) => x is >= 12 and < 15 && y is >= 6 and < 8 ? Red : x == 0 && y == 0 ? Blue : 0);

        var result = Runner.Apply((PaintDotNet.Effects.Effect)Activator.CreateInstance(effectType), source, "5,4,20,12");

        // Six shape pixels plus the marker make seven, so the shape must be moved, not copied.
        Assert.Equal(7, CountVisible(result));
        Assert.Equal(Blue, result[0, 0].Bgra);
        for (int y = top; y < top + 2; y++)
            for (int x = left; x < left + 3; x++)
                Assert.Equal(Red, result[x, y].Bgra);
    }

    [Fact]
    public void AlignLeftMovesTheShapeAcrossASelectionOfTwoRectangles()
    {
        // The shape sits in the second rectangle at x 24..26, and the expected left edge is 0, the
        // left of the first rectangle, so alignment spans both rectangles together.
        var source = Runner.Image(30, 20, (x, y) => x is >= 24 and < 27 && y is >= 6 and < 8 ? Red : 0);

        var result = Runner.Apply(new LeftAlignEffect(), source, "0,0,10,20", "20,0,10,20");

        Assert.Equal(6, CountVisible(result));
        Assert.Equal(Red, result[0, 6].Bgra);
        Assert.Equal(Red, result[2, 7].Bgra);
    }

    [Fact]
    public void GradientBlendsTheCornersAroundTheMidpoints()
    {
        var source = Runner.Image(40, 30, (x, y) => 0);
        // The third run leaves dithering at its default, which these assertions expect to be on.
        string[] corners = ["Top Left=#FF0000", "Top Right=#00FF00", "Bottom Left=#0000FF", "Bottom Right=#FFFFFF"];

        var plain = Runner.Apply(new GradientEffect(), source, [.. corners, "Use Dithering=false"]);
        var shifted = Runner.Apply(new GradientEffect(), source, [.. corners, "Use Dithering=false", "Horizontal Midpoint=-0.5"]);
        var dithered = Pixels(Runner.Apply(new GradientEffect(), source, corners));

        Assert.Equal(Red, plain[0, 0].Bgra);
        // Halfway across the 40 columns, red and green meet at 0x80 each; a horizontal midpoint of
        // -0.5 moves that equal blend to column 10.
        Assert.Equal(0xff808000, plain[20, 0].Bgra);
        Assert.Equal(0xff800080, plain[0, 15].Bgra);
        Assert.Equal(0xff808000, shifted[10, 0].Bgra);
        var p = Pixels(plain);
        // Dithering may move each red value by at most one from the plain result, but must change
        // at least one pixel.
        Assert.All(Enumerable.Range(0, 40 * 30), i => Assert.InRange(ColorBgra.FromUInt32(dithered[i % 40, i / 40]).R - ColorBgra.FromUInt32(p[i % 40, i / 40]).R, -1, 1));
        Assert.NotEqual(p, dithered);
        // The carried error keeps a row's total at the exact blend: 255 * (40 - 19.5).
        Assert.InRange(Enumerable.Range(0, 40).Sum(x => (int)ColorBgra.FromUInt32(dithered[x, 0]).R), 5226.5, 5228.5);
    }

    [Fact]
    public void AverageBlurSpreadsASingleBrightPixelOverTheCircle()
    {
        // A single white pixel spread over the five-pixel cross of radius 1 gives 255 / 5 = 51 =
        // 0x33 on each arm, while the diagonal (4, 4) stays black.
        var source = Runner.Image(11, 11, (x, y) => x == 5 && y == 5 ? White : Black);

        var result = Runner.Apply(new AverageBlurEffect(), source, "Radius=1");
        var unchanged = Runner.Apply(new AverageBlurEffect(), source, "Radius=0");

        foreach (var (x, y) in new[] { (5, 5), (4, 5), (6, 5), (5, 4), (5, 6) })
            Assert.Equal(0xff333333, result[x, y].Bgra);
        Assert.Equal(Black, result[4, 4].Bgra);
        Assert.Equal(Pixels(source), Pixels(unchanged));
    }

    [Fact]
    public void SmartBlurKeepsTheHardEdgeThatAverageBlurSoftens()
    {
        // The edge between columns 9 and 10 is the only contrast, so at strength 0.3 the smart
        // blur leaves every pixel as it was.
        var source = Runner.Image(20, 10, (x, y) => x < 10 ? Black : White);

        var smart = Runner.Apply(new SmartBlurEffect(), source, "Radius=2", "Strength=0.3");
        var average = Runner.Apply(new AverageBlurEffect(), source, "Radius=2");

        Assert.Equal(Pixels(source), Pixels(smart));
        Assert.NotEqual(Black, average[9, 5].Bgra);
    }

    [Fact]
    public void SmartBlurAtNoStrengthOrRadiusKeepsTheImageAndAtFullStrengthAverages()
    {
        // Strength and radius 0 must each act as no change, and strength 1 must match the plain
        // average blur exactly.
        var source = Runner.Image(20, 10, (x, y) => x < 10 ? Black : White);

        Assert.Equal(Pixels(source), Pixels(Runner.Apply(new SmartBlurEffect(), source, "Radius=2", "Strength=0")));
        Assert.Equal(Pixels(source), Pixels(Runner.Apply(new SmartBlurEffect(), source, "Radius=0", "Strength=0.5")));
        Assert.Equal(Pixels(Runner.Apply(new AverageBlurEffect(), source, "Radius=2")),
            Pixels(Runner.Apply(new SmartBlurEffect(), source, "Radius=2", "Strength=1")));
    }

    /// <summary>
    /// A 3x3 opaque red square at 5..7 on a clear 20x20 image.
    /// </summary>
    private static Surface Square() => Runner.Image(20, 20, (x, y) => x is >= 5 and < 8 && y is >= 5 and < 8 ? Red : 0);

    /// <summary>
    /// Extra settings follow the base ones, and the tests rely on a repeated name such as Offset X
    /// taking the later value.
    /// </summary>
    private static Surface Shadow(params string[] settings)
        => Runner.Apply(new DropShadowEffect(), Square(), ["Offset X=4", "Offset Y=3", "Blur Radius=0", "Shadow Color=#FF0000FF", .. settings]);

    [Fact]
    public void DropShadowPaintsTheOffsetShapeInItsColour()
    {
        // An offset of (4, 3) puts the shadow at x 9..11, y 8..10, which does not overlap the
        // square, so keeping the original doubles the count to 18.
        var alone = Shadow("Keep Original=false");
        var withOriginal = Shadow();

        Assert.Equal(9, CountVisible(alone));
        Assert.Equal(Blue, alone[9, 8].Bgra);
        Assert.Equal(Blue, alone[11, 10].Bgra);
        Assert.Equal(18, CountVisible(withOriginal));
        Assert.Equal(Red, withOriginal[5, 5].Bgra);
        Assert.Equal(Blue, withOriginal[11, 10].Bgra);
        Assert.Equal(0x800000ffU, Shadow("Shadow Color=#800000FF")[10, 9].Bgra);
    }

    [Fact]
    public void DropShadowWidensAndBlurs()
    {
        // Widening by 1 turns the 3x3 shadow into a 5x5 square without its four corners, 21
        // pixels, so (8, 7) stays clear. Blurring averages the five-pixel cross: the shadow corner
        // (9, 8) sees three shadow pixels, 3 * 255 / 5 = 0x99, and (8, 9) sees one, 0x33.
        var widened = Shadow("Keep Original=false", "Widening Radius=1");
        var blurred = Shadow("Keep Original=false", "Blur Radius=1");

        Assert.Equal(21, CountVisible(widened));
        Assert.Equal(Blue, widened[8, 9].Bgra);
        Assert.Equal(0u, widened[8, 7].Bgra);
        Assert.Equal(0xff0000ffU, blurred[10, 9].Bgra);
        Assert.Equal(0x990000ffU, blurred[9, 8].Bgra);
        Assert.Equal(0x330000ffU, blurred[8, 9].Bgra);
    }

    [Fact]
    public void DropShadowOffTheImageOrWithoutAlphaLeavesTheOriginal()
    {
        // An x offset of 100 or a y offset of 20 moves the shadow wholly off the 20x20 image, and
        // a colour with zero alpha draws nothing.
        Assert.Equal(Pixels(Square()), Pixels(Shadow("Offset X=100")));
        Assert.Equal(Pixels(Square()), Pixels(Shadow("Offset Y=20")));
        Assert.Equal(Pixels(Square()), Pixels(Shadow("Shadow Color=#000000FF")));
        Assert.Equal(0, CountVisible(Shadow("Shadow Color=#000000FF", "Keep Original=false")));
    }

    [Fact]
    public void BitMaskRangesStopAtTheirLastBit()
    {
        // As the assertions read, ranges are given as start and count: MaskRange(64, 64) sets bits
        // 64..127, IsRangeEmpty(1, 63) stops at bit 63, and IsRangeEmpty(2, 9) reaches bit 10
        // while (2, 8) ends at bit 9.
        var mask = new BitMask(128);
        mask.MaskRange(64, 64);

        Assert.True(mask[64]);
        Assert.False(mask[63]);
        Assert.True(mask.IsRangeEmpty(1, 63));
        Assert.False(mask.IsRangeEmpty(1, 64));
        Assert.True(default(BitMask).IsRangeEmpty(0, 10));

        var word = new BitMask(64);
        word.MaskRange(10, 10);
        Assert.True(word.IsRangeEmpty(2, 8));
        Assert.False(word.IsRangeEmpty(2, 9));
    }

    /// <summary>
    /// Draws over a white 30x20 image; any selection rectangles follow the settings.
    /// </summary>
    private static Surface Grid(string color, int h, int v, params string[] selection)
        => Runner.Apply(new GridEffect(), Runner.Image(30, 20, (x, y) => White), [$"Color={color}", $"Horizontal Distance={h}", $"Vertical Distance={v}", .. selection]);

    [Fact]
    public void GridDrawsLinesAtMultiplesOfTheDistances()
    {
        // Half-alpha black over white is expected to give 0x7f; with the selection starting at
        // column 10, lines left of it must stay white.
        var opaque = Grid("#FF000000", 10, 5);
        var blended = Grid("#80000000", 10, 5);
        var fromColumnTen = Grid("#FF000000", 10, 5, "10,0,20,20");

        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 30; x++)
            {
                bool line = x % 10 == 0 || y % 5 == 0;
                Assert.Equal(line ? Black : White, opaque[x, y].Bgra);
                Assert.Equal(line ? 0xff7f7f7f : White, blended[x, y].Bgra);
                Assert.Equal(line && x >= 10 ? Black : White, fromColumnTen[x, y].Bgra);
            }
    }

    [Fact]
    public void GridSpacingsOfZeroAndOneAndAClearColour()
    {
        // A spacing of 1 puts a line on every row or column, a spacing of 0 draws none in that
        // direction, and a clear colour leaves the image white.
        var white = Pixels(Runner.Image(30, 20, (x, y) => White));

        Assert.All(Pixels(Grid("#FF000000", 1, 7)).Cast<uint>(), p => Assert.Equal(Black, p));
        Assert.All(Pixels(Grid("#80000000", 7, 1)).Cast<uint>(), p => Assert.Equal(0xff7f7f7f, p));
        Assert.Equal(white, Pixels(Grid("#FF000000", 0, 0)));
        Assert.Equal(white, Pixels(Grid("#00000000", 10, 5)));
        var rows = Grid("#FF000000", 0, 5);
        var columns = Grid("#80000000", 10, 0);
        Assert.Equal(Black, rows[3, 5].Bgra);
        Assert.Equal(White, rows[10, 3].Bgra);
        Assert.Equal(0xff7f7f7f, columns[10, 3].Bgra);
        Assert.Equal(White, columns[3, 5].Bgra);
    }
}
