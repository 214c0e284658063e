/*
 * Builds per-pixel colour adjustments as Adjustment delegates that map one ColorBgra to another,
 * keeping the source alpha in every case. Factory methods check their arguments and fold constant
 * work (weights, merged colours, Gram terms) into values captured by the returned delegate, so
 * each pixel call only does the per-pixel arithmetic. The subtractive variants reuse the additive
 * ones by inverting the colours, running the additive mapping, and inverting the result back.
 */
using System;
using System.Diagnostics.Contracts;
using PaintDotNet;
using Pixel = PaintDotNet.ColorBgra;
namespace Tortara.PaintDotNetEffects
{
	public static class Adjustments
	{
		public static uint Negative (uint bgra)
		{
			// Subtraction binds tighter than the mask, so only the low 24 colour bits are inverted
			// and alpha is kept, e.g. 0x80102030 becomes 0x80EFDFCF.
			return (uint.MaxValue - bgra & 0xffffffU) | (bgra & 0xff000000U);
		}
		public static Adjustment Negative ()
		{
			return delegate(Pixel s) {
				uint bgra = s.Bgra;
				return new ColorBgra { Bgra = uint.MaxValue - bgra & 0xffffffU | bgra & 0xff000000U };
			};
		}
		static Pixel BlackAlpha (Pixel s)
		{
			return new ColorBgra { A = s.A };
		}
		static Pixel Nop (Pixel s)
		{
			return s;
		}
		public static Adjustment Nop ()
		{
			return Nop;
		}
		/// <summary>
		/// Divides each colour channel by factor, e.g. factor 2 maps 200 to 100; factors below 1
		/// are rejected and exactly 1 returns the identity.
		/// </summary>
		public static Adjustment Darken (double factor)
		{
			if (factor < 1.0) {
				throw new ArgumentOutOfRangeException("factor");
			}
			if (factor == 1.0) {
				return Nop();
			}
			return delegate(Pixel s) {
				return new ColorBgra {
					B = (byte)(s.B / factor),
					G = (byte)(s.G / factor),
					R = (byte)(s.R / factor),
					A = s.A
				};
			};
		}
		public static Adjustment Lighten (double factor)
		{
			if (factor < 1.0) {
				throw new ArgumentOutOfRangeException("factor");
			}
			if (factor == 1.0) {
				return Nop();
			}
			// Inverts, darkens the inverse, then inverts back, so channels move toward 255; alpha
			// goes through 255 - A twice and ends unchanged.
			return delegate(Pixel s) {
				var ns = new ColorBgra{ Bgra = uint.MaxValue - s.Bgra };
				var d = new ColorBgra {
					B = (byte)(ns.B / factor),
					G = (byte)(ns.G / factor),
					R = (byte)(ns.R / factor),
					A = ns.A
				};
				return new ColorBgra{ Bgra = (uint)(-1 - d.Bgra) };
			};
		}
		const float FR = 0.001172549f;
		const float FG = 0.0023019607f;
		const float FB = 0.00044705882f;
		/// <summary>
		/// Each output channel is the matching channel of a, scaled by a weighted sum of the
		/// source's R, G and B. A black a gives black with source alpha.
		/// </summary>
		public static Adjustment AdditiveMonochrome (Pixel a)
		{
			if ((a.Bgra & 0xffffff) == 0) {
				return BlackAlpha;
			} else {
				float tmp;
				tmp = a.B;
				float br = FR * tmp, bg = FG * tmp, bb = FB * tmp;
				tmp = a.G;
				float gr = FR * tmp, gg = FG * tmp, gb = FB * tmp;
				tmp = a.R;
				float rr = FR * tmp, rg = FG * tmp, rb = FB * tmp;
				return delegate(Pixel s) {
					float b = s.B;
					float g = s.G;
					float r = s.R;
					return new ColorBgra {
						B = (byte)(br * r + bg * g + bb * b),
						G = (byte)(gr * r + gg * g + gb * b),
						R = (byte)(rr * r + rg * g + rb * b),
						A = s.A
					};
				};
			}
		}
		public static Adjustment SubtractiveMonochrome (Pixel a)
		{
			// A white target would invert to black, so the result is fixed white carrying the
			// source alpha.
			if ((a.Bgra & 0xffffff) == 0xffffff) {
				return s => new ColorBgra { Bgra = 0xffffff, A = s.A };
			} else {
				var c = new ColorBgra { Bgra = uint.MaxValue - a.Bgra };
				float tmp;
				tmp = c.B;
				float br = FR * tmp, bg = FG * tmp, bb = FB * tmp;
				tmp = c.G;
				float gr = FR * tmp, gg = FG * tmp, gb = FB * tmp;
				tmp = c.R;
				float rr = FR * tmp, rg = FG * tmp, rb = FB * tmp;
				return delegate(Pixel s) {
					var ns = new ColorBgra{ Bgra = uint.MaxValue - s.Bgra };
					float b = ns.B;
					float g = ns.G;
					float r = ns.R;
					var d = new ColorBgra {
						B = (byte)(br * r + bg * g + bb * b),
						G = (byte)(gr * r + gg * g + gb * b),
						R = (byte)(rr * r + rg * g + rb * b),
						A = ns.A
					};
					return new ColorBgra { Bgra = uint.MaxValue - d.Bgra };
				};
			}
		}
		/// <summary>
		/// A black pair gives black. The swap ensures b is non-black. If a and b are proportional
		/// (all cross products zero, which includes a black a), they merge into one colour a + b,
		/// scaled so its largest channel is at most 255; e.g. R 100 and 200 sum to 300 and scale to
		/// 255.
		/// </summary>
		public static Adjustment AdditiveDuotone (Pixel a, Pixel b)
		{
			if ((a.Bgra & 0xffffff) == 0 && (b.Bgra & 0xffffff) == 0) {
				return BlackAlpha;
			}
			if ((b.Bgra & 0xffffff) == 0) {
				uint tmp = b.Bgra;
				b.Bgra = a.Bgra;
				a.Bgra = tmp;
			}
			if (a.R * b.G == b.R * a.G && a.B * b.G == b.B * a.G && a.R * b.B == b.R * a.B) {
				int rr = a.R + b.R;
				int gg = a.G + b.G;
				int bb = a.B + b.B;
				int max = rr > gg ? rr : gg;
				max = max > bb ? max : bb;
				if (max > 0xff) {
					rr = rr * 0xff / max;
					gg = gg * 0xff / max;
					bb = bb * 0xff / max;
				}
				a = new ColorBgra();
				b = new ColorBgra { B = (byte)bb, G = (byte)gg, R = (byte)rr, A = 0xff };
			}
			if ((a.Bgra & 0xffffff) == 0) {
				var c = b;
				int cc = c.R * c.R + c.G * c.G + c.B * c.B;
				// Projects the source onto c: n = (s·c)/(c·c) scales c, and past the projection of
				// c itself the result is c.
				return delegate(Pixel s) {
					int d = s.R * c.R + s.G * c.G + s.B * c.B;
					if (d > cc) {
						c.A = s.A;
						return c;
					} else {
						float n = (float)d / cc;
						return new ColorBgra {
							B = (byte)(n * c.B),
							G = (byte)(n * c.G),
							R = (byte)(n * c.R),
							A = s.A
						};
					}
				};
			} else {
				float aa = a.R * a.R + a.G * a.G + a.B * a.B;
				float bb = b.R * b.R + b.G * b.G + b.B * b.B;
				float ab = a.R * b.R + a.G * b.G + a.B * b.B;

				var fa = a;
				var fb = b;
				float denom = aa * bb - ab * ab;

				// Solves s ≈ rx·a + ry·b by the normal equations; denom is positive because a and
				// b are not proportional here. A negative coefficient drops to the single-colour
				// projection on the other colour, clamped to at most 1.
				return delegate(Pixel s) {
					int x = s.R * fa.R + s.G * fa.G + s.B * fa.B;
					int y = s.R * fb.R + s.G * fb.G + s.B * fb.B;
					float rx = (bb * x - ab * y) / denom;
					if (rx < 0) {
						if (y < bb) {
							float ry = y / bb;
							ry = ry > 1 ? 1 : ry;
							return ColorBgra.FromBgraClamped (ry * fb.B, ry * fb.G, ry * fb.R, s.A);
						} else {
							var c = fb;
							c.A = s.A;
							return c;
						}
					}
					float ry1 = (aa * y - ab * x) / denom;
					if (ry1 < 0) {
						if (x < aa) {
							float b1 = x / aa;
							b1 = b1 > 1 ? 1 : b1;
							return ColorBgra.FromBgraClamped (b1 * fa.B, b1 * fa.G, b1 * fa.R, s.A);
						} else {
							var c = fa;
							c.A = s.A;
							return c;
						}
					}
					rx = rx > 1 ? 1 : rx;
					ry1 = ry1 > 1 ? 1 : ry1;
					return ColorBgra.FromBgraClamped (
						rx * fa.B + ry1 * fb.B, rx * fa.G + ry1 * fb.G, rx * fa.R + ry1 * fb.R, s.A);
				};
			}
		}
		/// <summary>
		/// Works in inverted colour space, so the two inks subtract from white the way additive
		/// colours add to black.
		/// </summary>
		public static Adjustment SubtractiveDuotone (Pixel a, Pixel b)
		{
			a.Bgra = Adjustments.Negative (a.Bgra);
			b.Bgra = Adjustments.Negative (b.Bgra);
			var adt = AdditiveDuotone (a, b);
			return s => {
				s.Bgra = Adjustments.Negative (s.Bgra);
				s.Bgra = Adjustments.Negative (adt (s).Bgra);
				return s;
			};
		}
	}
}
