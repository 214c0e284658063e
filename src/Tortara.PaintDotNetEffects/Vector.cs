/*
 * Holds four float lanes, usually the blue, green, red and alpha bytes of a packed BGRA pixel, and
 * does lane-wise arithmetic on them. Each operation tests for SSE4.1, SSE2, FMA or Arm AdvSimd at
 * run time and otherwise falls back to per-lane scalar code, so every path keeps the same order:
 * byte 0 goes to lane 0. The constructors unpack pixels into floats, the operators, Lerp, Dot and
 * Maximum combine them, and ToBgraUInt32 repacks the result with each lane rounded and clamped to
 * 0–255.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using PaintDotNet;
using static System.Runtime.Intrinsics.Vector128;

namespace Tortara.PaintDotNetEffects;

// ReSharper disable once InconsistentNaming
[SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
public readonly struct Vector {

	/// <summary>
	/// Reads exactly four bytes at the pointer and zero-extends each one, so a pixel 0xFF102030
	/// becomes lanes (48, 32, 16, 255).
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public unsafe Vector(uint* color) {
		if (Sse41.IsSupported) {
			_data = Sse2.ConvertToVector128Single(
				Sse41.ConvertToVector128Int32((byte*)color));
		} else if (Sse2.IsSupported) {
			var zero = Vector128<byte>.Zero;
			// Loads the 32-bit pixel into the low lane, then two unpacks against zero widen the
			// bytes to 16 and then 32 bits, which is the same zero-extension SSE4.1 does in a
			// single step.
			Vector128<byte> val = Sse2.LoadScalarVector128(color).AsByte();
			_data = Sse2.ConvertToVector128Single(
				Sse2.UnpackLow(
					Sse2.UnpackLow(val, zero).AsUInt16(),
					zero.AsUInt16()).AsInt32());
		} else if (AdvSimd.IsSupported) {
			var c = *color;
			_data = AdvSimd.ConvertToSingle(
				Create(c & 0xFF,
					   (c >> 8) & 0xFF,
					   (c >> 16) & 0xFF,
					   (c >> 24) & 0xFF));
		} else {
			var c = *color;
			_data = Create(
				(float)(c & 0xFF),
				(float)((c >> 8) & 0xFF),
				(float)((c >> 16) & 0xFF),
				(float)((c >> 24) & 0xFF));
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Vector(Color c) : this(c.Bgra) { }

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Vector(uint color) {
		if (Sse41.IsSupported) {
			_data = Sse2.ConvertToVector128Single(
				Sse41.ConvertToVector128Int32(CreateScalar(color).AsByte()));
		} else if (Sse2.IsSupported) {
			var zero = Vector128<byte>.Zero;
			var val = CreateScalar(color).AsByte();
			_data = Sse2.ConvertToVector128Single(
				Sse2.UnpackLow(
					Sse2.UnpackLow(val, zero).AsUInt16(),
					zero.AsUInt16()).AsInt32());
		} else if (AdvSimd.IsSupported) {
			_data = AdvSimd.ConvertToSingle(
				Create(color & 0xFF,
					   (color >> 8) & 0xFF,
					   (color >> 16) & 0xFF,
					   (color >> 24) & 0xFF));
		} else {
			_data = Create(
				(float)(color & 0xFF),
					   (float)((color >> 8) & 0xFF),
					   (float)((color >> 16) & 0xFF),
					   (float)((color >> 24) & 0xFF));
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Vector(Vector128<int> color) {
		if (Sse2.IsSupported) {
			_data = Sse2.ConvertToVector128Single(color);
		} else if (AdvSimd.IsSupported) {
			_data = AdvSimd.ConvertToSingle(color);
		} else {
			_data = Create(
				(float)color.GetElement(0),
				(float)color.GetElement(1),
				(float)color.GetElement(2),
				(float)color.GetElement(3));
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Vector(Vector128<float> data) => _data = data;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Vector(float f) => _data = Create(f);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Vector(float f0, float f1, float f2, float f3) => _data = Create(f0, f1, f2, f3);

	public float Maximum {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get {
			if (Sse2.IsSupported) {
				// The first shuffle swaps neighbouring lanes and the second swaps the halves, so
				// lane 0 ends up holding the largest value: (4, 9, 2, 7) becomes (9, 9, 7, 7) and
				// then 9.
				var partial = Sse.Max(_data, Sse2.Shuffle(_data.AsUInt32(), 0b_10_11_00_01).AsSingle());
				return Sse.Max(partial, Sse2.Shuffle(partial.AsUInt32(), 0b_01_00_11_10).AsSingle()).GetElement(0);
			}
			return Math.Max(
				Math.Max(
					_data.GetElement(0), _data.GetElement(1)),
				Math.Max(
					_data.GetElement(2), _data.GetElement(3)));
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public uint ToBgraUInt32() {
		// Rounds the lanes to int32 under the default round-half-to-even mode. Two
		// unsigned-saturating packs then narrow each lane to a byte, and lane 0 of the result
		// holds the four bytes in lane order. For example, 300 is 0x0000012C; its low half 300
		// saturates to 255 and its high half to 0, and the second pack keeps 255. A negative value
		// ends up as 0.
		if (Sse2.IsSupported) {
			var p1 = Sse2.ConvertToVector128Int32(_data);
			var p2 = Sse2.PackUnsignedSaturate(p1.AsInt16(), p1.AsInt16());
			var p3 = Sse2.PackUnsignedSaturate(p2.AsInt16(), p2.AsInt16());
			return p3.AsUInt32().GetElement(0);
		} else if (AdvSimd.IsSupported) {
			var vecI32 = AdvSimd.ConvertToUInt32RoundToEven(
					AdvSimd.Max(
						AdvSimd.Min(_data, Create(255.0f)),
						Vector128<float>.Zero));
			return vecI32.GetElement(0) |
				   (vecI32.GetElement(1) << 8) |
				   (vecI32.GetElement(2) << 16) |
				   (vecI32.GetElement(3) << 24);
		} else {
			// Math.Round rounds halves to even, as the vector paths do, so 2.5 becomes 2 on every
			// path.
			return (uint)Math.Clamp(Math.Round(_data.GetElement(0)), 0.0, 255.0) |
				   (uint)Math.Clamp(Math.Round(_data.GetElement(1)), 0.0, 255.0) << 8 |
				   (uint)Math.Clamp(Math.Round(_data.GetElement(2)), 0.0, 255.0) << 16 |
				   (uint)Math.Clamp(Math.Round(_data.GetElement(3)), 0.0, 255.0) << 24;
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector Lerp(Vector x, Vector y, float fy) {
		if (Fma.IsSupported) {   //x + (y - x) * fy == (y * fy - x * fy) + x == y * fy + -x * fy + x ==(-x * fy + x) + y * fy
			var fyvec = Create(fy);
			// With FMA, xfy is y*fy + x, and the negated multiply-add then subtracts x*fy. For
			// x=10, y=20 and fy=0.25 this gives 15 and then 12.5. When fy is 0 the result is
			// exactly x.
			var xfy = Fma.MultiplyAdd(y._data, fyvec, x._data);
			return new(Fma.MultiplyAddNegated(x._data, fyvec, xfy));
		} else {
			var fyvec = new Vector(fy);
			return x + y * fyvec - x * fyvec;
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public float DistSquare(Vector other) {
		var diff = this - other;
		return Dot(diff, diff);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static float Dot(Vector v1, Vector v2) {
		// In the mask, the high nibble multiplies all four lane pairs and the low nibble writes
		// their sum only to lane 0, which is the lane that is read.
		if (Sse41.IsSupported) {
			// Dot(<x,y,z,w>, <X,Y,Z,W>) = (Multiply(x,X) + Multiply(y,Y)) + (Multiply(z,Z) + Multiply(w,W))
			return Sse41.DotProduct(v1._data, v2._data, 0b1111_0001).GetElement(0);
		} else {
			var v = v1 * v2;
			if (Sse2.IsSupported) {
				// Swapping the halves and adding puts v0+v2 in lane 0 and v1+v3 in lane 1, and
				// those two are then summed.
				Vector128<float> tmp = Sse.Add(v._data, Sse2.Shuffle(v._data.AsUInt32(), 0b_01_00_11_10).AsSingle());
				return tmp.GetElement(0) + tmp.GetElement(1);
			} else {
				return v._data.GetElement(0) + v._data.GetElement(1) + v._data.GetElement(2) + v._data.GetElement(3);
			}
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector operator +(Vector left, Vector right) {
		if (Sse.IsSupported) {
			return new(Sse.Add(left._data, right._data));
		} else if (AdvSimd.IsSupported) {
			return new(AdvSimd.Add(left._data, right._data));
		}

		return new(
			left._data.GetElement(0) + right._data.GetElement(0),
			left._data.GetElement(1) + right._data.GetElement(1),
			left._data.GetElement(2) + right._data.GetElement(2),
			left._data.GetElement(3) + right._data.GetElement(3));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector operator -(Vector left, Vector right) {
		if (Sse.IsSupported) {
			return new(Sse.Subtract(left._data, right._data));
		} else if (AdvSimd.IsSupported) {
			return new(AdvSimd.Subtract(left._data, right._data));
		}

		return new(
			left._data.GetElement(0) - right._data.GetElement(0),
			left._data.GetElement(1) - right._data.GetElement(1),
			left._data.GetElement(2) - right._data.GetElement(2),
			left._data.GetElement(3) - right._data.GetElement(3));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector operator *(Vector left, Vector right) {
		if (Sse.IsSupported) {
			return new(Sse.Multiply(left._data, right._data));
		} else if (AdvSimd.IsSupported) {
			return new(AdvSimd.Multiply(left._data, right._data));
		}

		return new(
			left._data.GetElement(0) * right._data.GetElement(0),
			left._data.GetElement(1) * right._data.GetElement(1),
			left._data.GetElement(2) * right._data.GetElement(2),
			left._data.GetElement(3) * right._data.GetElement(3));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector operator *(Vector left, float right) => left * new Vector(right);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector operator /(Vector left, float right) {
		if (Sse.IsSupported) {
			return new(Sse.Divide(left._data, Create(right)));
		}

		return new(
			left._data.GetElement(0) / right,
			left._data.GetElement(1) / right,
			left._data.GetElement(2) / right,
			left._data.GetElement(3) / right);
	}

	private readonly Vector128<float> _data;
}
