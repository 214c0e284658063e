/*
 * Checks the shared effect library with xUnit: culture fallback in the translator, the
 * transparent-pixel scans over raw row pointers, the circle tables, the per-pixel adjustments and
 * the hue of a colour. Each test builds its inputs in place, mostly with ColorBgra.FromUInt32,
 * which reads the number as 0xAARRGGBB, and compares exact values. A change in rounding or in how
 * alpha is handled in those routines therefore fails here.
 */
using System;
using System.Globalization;
using PaintDotNet;
using Xunit;

namespace Tortara.PaintDotNetEffects.Tests;

public class CommonLibraryTests
{
    /// <summary>
    /// The rows expect de-AT and de-DE to differ on hello yet share Tschüss, and fr-FR and en-US to
    /// share Bye, as the fallback order in the test's name requires.
    /// </summary>
    [Theory]
    [InlineData("de-AT", "Servus", "Tschüss")]
    [InlineData("de-DE", "Hallo", "Tschüss")]
    [InlineData("fr-FR", "Bonjour", "Bye")]
    [InlineData("en-US", "Hello", "Bye")]
    public void TranslatorPrefersExactCultureThenLanguageThenUntagged(string culture, string hello, string bye)
    {
        var translator = new Translator("Tests.Translations.xml", new CultureInfo(culture));

        Assert.Equal(hello, translator.Get("hello"));
        Assert.Equal(bye, translator.Get("bye"));
        // A key with no entry for any culture gives back the second argument.
        Assert.Equal("fallback", translator.Get("missing", "fallback"));
    }

    [Fact]
    public unsafe void FindFirstPixelScansFindTheFirstMatchAcrossVectorTails()
    {
        // The first has alpha 0 with all colour bits set, the second alpha 1 with none, so the
        // expected results hold only if the scans judge a pixel by its alpha byte alone.
        const uint transparentWithColor = 0x00ffffff, barelyVisible = 0x01000000;
        // Many row lengths are tried so that rows ending part-way through a block are covered;
        // target equal to length leaves the row without a match, and the scans must then return
        // the end pointer.
        for (int length = 1; length <= 21; length++)
        {
            for (int target = 0; target <= length; target++)
            {
                var visibleRow = new ColorBgra[length];
                var transparentRow = new ColorBgra[length];
                for (int i = 0; i < length; i++)
                {
                    // The first match is at target, and later ones must not be found instead.
                    bool match = i == target || (i > target && i % 2 == 0);
                    visibleRow[i] = ColorBgra.FromUInt32(match ? transparentWithColor : barelyVisible);
                    // The transparent row is the visible row with the two values swapped, so both
                    // scans are checked at the same positions.
                    transparentRow[i] = ColorBgra.FromUInt32(match ? barelyVisible : transparentWithColor);
                }

                fixed (ColorBgra* visible = visibleRow, transparent = transparentRow)
                {
                    // Subtracting the start pointer turns the returned pointer into an index: for
                    // length 5 and target 1 the matches sit at 1, 2 and 4, and 1 is expected.
                    Assert.Equal(target, (int)(Algorithms.FindFirstTransparentPixel(visible, visible + length) - visible));
                    Assert.Equal(target, (int)(Algorithms.FindFirstNonTransparentPixel(transparent, transparent + length) - transparent));
                }
            }
        }
    }

    [Fact]
    public void CircleTableHoldsTheOutlineHeightsAndPixelCount()
    {
        Assert.Equal(new byte[] { 0 }, Algorithms.CalculateCircle(0));
        Assert.Equal(new byte[] { 2, 1, 0 }, Algorithms.CalculateCircle(2));
        Assert.Equal(new byte[] { 3, 3, 2, 1 }, Algorithms.CalculateCircle(3));
        // The counts fit reading entry i as the half-height of the columns i pixels from the
        // centre: for radius 2, 5 + 2×3 + 2×1 = 13; for radius 3, 7 + 2×7 + 2×5 + 2×3 = 37.
        Assert.Equal(1, Algorithms.CountPixelsInCircle(Algorithms.CalculateCircle(0)));
        Assert.Equal(13, Algorithms.CountPixelsInCircle(Algorithms.CalculateCircle(2)));
        Assert.Equal(37, Algorithms.CountPixelsInCircle(Algorithms.CalculateCircle(3)));
    }

    [Fact]
    public void NegativeDarkenAndLightenKeepAlpha()
    {
        var pixel = ColorBgra.FromBgra(100, 50, 200, 77);

        // Negative flips the three colour bytes and leaves alpha: 0x10 becomes 0xef, while 0x80
        // stays.
        Assert.Equal(0x80efdfcfU, Adjustments.Negative(0x80102030U));
        Assert.Equal(Adjustments.Negative(pixel.Bgra), Adjustments.Negative()(pixel).Bgra);
        // Darken(2) halves each colour (200 becomes 100); Lighten(2) halves the distance to 255
        // and rounds up from a half, 100 + 155/2 = 177.5 giving 178, with alpha 77 kept
        // throughout.
        Assert.Equal(ColorBgra.FromBgra(50, 25, 100, 77), Adjustments.Darken(2)(pixel));
        Assert.Equal(ColorBgra.FromBgra(178, 153, 228, 77), Adjustments.Lighten(2)(pixel));
        Assert.Equal(pixel, Adjustments.Darken(1)(pixel));
        // Factors below 1 are refused when the adjustment is made, before any pixel is given.
        Assert.Throws<ArgumentOutOfRangeException>(() => Adjustments.Darken(0.5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Adjustments.Lighten(0.5));
    }

    [Fact]
    public void MonochromesGreyOrKeepOnlyAlpha()
    {
        var pixel = ColorBgra.FromBgra(10, 200, 90, 33);

        var grey = Adjustments.AdditiveMonochrome(ColorBgra.White)(pixel);
        // The grey is the pixel's luma, 0.299×90 + 0.587×200 + 0.114×10 ≈ 145.45, allowing 1 for
        // rounding.
        Assert.True(grey.B == grey.G && grey.G == grey.R && Math.Abs(grey.R - (0.299 * 90 + 0.587 * 200 + 0.114 * 10)) <= 1);
        Assert.Equal(33, grey.A);
        // With black every colour byte is 0, but alpha 33 still passes through.
        Assert.Equal(ColorBgra.FromBgra(0, 0, 0, 33), Adjustments.AdditiveMonochrome(ColorBgra.Black)(pixel));
        Assert.Equal(ColorBgra.FromBgra(255, 255, 255, 33), Adjustments.SubtractiveMonochrome(ColorBgra.White)(pixel));
    }

    [Fact]
    public void DuotonesMixLightsOrInks()
    {
        var red = ColorBgra.FromUInt32(0xffff0000);
        var green = ColorBgra.FromUInt32(0xff00ff00);
        var cyan = ColorBgra.FromUInt32(0xff00ffff);
        var magenta = ColorBgra.FromUInt32(0xffff00ff);

        // The pixel's blue 128 leaves no trace while its red 30 and green 0 come out as red 30 and
        // green 0; white gives the two colours added, red plus green.
        Assert.Equal(ColorBgra.FromBgra(0, 0, 30, 200), Adjustments.AdditiveDuotone(red, green)(ColorBgra.FromBgra(128, 0, 30, 200)));
        Assert.Equal(ColorBgra.FromBgra(0, 255, 255, 255), Adjustments.AdditiveDuotone(red, green)(ColorBgra.White));
        Assert.Equal(ColorBgra.FromBgra(0, 0, 0, 9), Adjustments.AdditiveDuotone(ColorBgra.Black, ColorBgra.Black)(ColorBgra.FromBgra(1, 2, 3, 9)));
        // Cyan and magenta inks on black are expected to leave pure opaque blue.
        Assert.Equal(ColorBgra.FromBgra(255, 0, 0, 255), Adjustments.SubtractiveDuotone(cyan, magenta)(ColorBgra.Black));
    }

    /// <summary>
    /// Hue is in degrees, compared to 6 decimals; the grey row expects 0 for a colour with no hue.
    /// </summary>
    [Theory]
    [InlineData(0xffff0000, 0)]
    [InlineData(0xff00ff00, 120)]
    [InlineData(0xff0000ff, 240)]
    [InlineData(0xffff00ff, 300)]
    [InlineData(0xff808080, 0)]
    public void HueIsTheColourAngle(uint bgra, double hue)
        => Assert.Equal(hue, ColorBgra.FromUInt32(bgra).Hue(), 6);
}
