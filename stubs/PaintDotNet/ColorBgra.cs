/*
 * Stands in for Paint.NET's pixel type: four bytes in memory order blue, green, red, alpha, which
 * read together as one little-endian uint, Bgra.
 */
using System;
using System.Runtime.InteropServices;

namespace PaintDotNet;

[StructLayout(LayoutKind.Explicit)]
public struct ColorBgra
{
    [FieldOffset(0)] public byte B;
    [FieldOffset(1)] public byte G;
    [FieldOffset(2)] public byte R;
    [FieldOffset(3)] public byte A;
    [FieldOffset(0)] public uint Bgra;

    public static ColorBgra White => FromUInt32(0xffffffff);
    public static ColorBgra Black => FromUInt32(0xff000000);

    public static ColorBgra FromBgra(byte b, byte g, byte r, byte a) => new() { B = b, G = g, R = r, A = a };

    public static ColorBgra FromUInt32(uint bgra) => new() { Bgra = bgra };

    /// <summary>
    /// Each channel is rounded and kept within 0..255.
    /// </summary>
    public static ColorBgra FromBgraClamped(float b, float g, float r, float a)
        => FromBgra(Clamp(b), Clamp(g), Clamp(r), Clamp(a));

    private static byte Clamp(float f) => (byte)Math.Clamp(MathF.Round(f), 0f, 255f);

    /// <summary>
    /// Luma from 0 (black) to 1 (white).
    /// </summary>
    public double GetIntensity() => (0.114 * B + 0.587 * G + 0.299 * R) / 255.0;
}
