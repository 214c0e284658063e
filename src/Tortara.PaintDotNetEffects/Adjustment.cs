/*
 * Declares Adjustment, a function from pixel to pixel, and Adjustment2, an unsafe delegate taking
 * source and destination ColorBgra pointers and a count.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using PaintDotNet;

namespace Tortara.PaintDotNetEffects;

public delegate ColorBgra Adjustment(ColorBgra source);

public unsafe delegate void Adjustment2(ColorBgra* source, ColorBgra* destination, int count);
