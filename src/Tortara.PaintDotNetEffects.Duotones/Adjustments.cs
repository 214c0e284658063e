/*
 * Builds per-pixel recolouring functions that map each pixel onto the colours reachable by mixing
 * two chosen colours, keeping the pixel's alpha. AdditiveDuotone first reduces degenerate pairs to
 * a single colour. It then returns a closure that projects the pixel onto the span of the two
 * colour vectors and clamps it to the region bounded by black, each colour and their sum.
 * SubtractiveDuotone wraps the additive closure between inversions.
 */
using PaintDotNet;
using System;

namespace Tortara.PaintDotNetEffects.Duotones
{
	public static class Adjustments
	{
		public static Func<ColorBgra, ColorBgra> AdditiveDuotone(ColorBgra a, ColorBgra b)
		{
			// Alpha is cleared so the black tests and the colour vectors below depend only on RGB.
			a.Bgra &= 0xffffff;	// remove alpha
			b.Bgra &= 0xffffff;
			// A black colour adds no light, so it is moved into a; if both are black, every pixel
			// becomes black with its own alpha.
			if (b.Bgra == 0)
			{
				if (a.Bgra == 0)
				{
					return s => ColorBgra.FromUInt32(s.Bgra & 0xff000000);
				}
				b.Bgra = a.Bgra;
				a.Bgra = 0;
			}
			else if (a.R * b.G == b.R * a.G && a.B * b.G == b.B * a.G && a.R * b.B == b.R * a.B)
			{
				// Proportional channels put both colours on one line, so their sum, scaled by
				// BestColor, serves as the single colour.
				Vector av = new Vector(a.Bgra), bv = new Vector(b.Bgra);

				av += bv;
				a.Bgra = 0;
				b = BestColor(av, 0);
			}
			if (a.Bgra == 0)
			{
				// Single colour duotone.
				uint bb = b.Bgra;
				Vector bv = new Vector(bb);
				float bd = Vector.Dot(bv, bv);

				return s =>
				{
					float p = Vector.Dot(new Vector(s.Bgra), bv);

					// p is the projection onto b times |b|²; past b itself the result is clamped
					// to b.
					if (p > bd)
					{
						return ColorBgra.FromUInt32(bb | (uint)s.A << 24);
					}
					return BestColor(bv * (p / bd), s.A);
				};
			}
			else
			{
				Vector av = new Vector(a.Bgra), bv = new Vector(b.Bgra);
				ColorBgra maxColor = BestColor(av + bv, 0);
				// wa and wb solve the 2×2 Gram system by Cramer's rule, giving least-squares
				// weights of a and b; denom is nonzero because the colours are not proportional.
				float aa = Vector.Dot(av, av), bb = Vector.Dot(bv, bv), ab = Vector.Dot(av, bv), denom = aa * bb - ab * ab;
				ColorBgra a1 = a, b1 = b;

				// Orthogonal colours let each weight come from its own projection, capped at 1.
				if (ab == 0)
				{
					// Easy special case of right-angled triange
					return s =>
					{
						Vector sv = new Vector(s.Bgra);
						float p = Vector.Dot(sv, av) / aa, q = Vector.Dot(sv, bv) / bb;

						if (p >= 1)
						{
							if (q >= 1)
							{
								return ColorBgra.FromUInt32(maxColor.Bgra | (uint)s.A << 24);
							}
							else p = 1;
						}
						else if (q > 1)
						{
							q = 1;
						}
						return BestColor(av * p + bv * q, s.A);
					};
				}
				else
				{
					return s =>
					{
						Vector sv = new Vector(s.Bgra);
						float asv = Vector.Dot(sv, av), bsv = Vector.Dot(sv, bv);
						float wa = (bb * asv - ab * bsv) / denom,
								wb = (aa * bsv - ab * asv) / denom;

						// A non-positive weight on a selects the edge from black to b, or else the
						// edge from b towards a+b; the wb branch mirrors this for a, and points
						// beyond both far edges fall through to maxColor.
						if (wa <= 0)
						{
							if (bsv <= bb)
							{
								float p = bsv / bb;
								return BestColor(bv * p, s.A);
							}
							else
							{
								// edge of the triangle near B
								float p = Vector.Dot(sv - bv, av) / aa;
								if (p < 0)
								{
									return ColorBgra.FromUInt32(b1.Bgra | (uint)s.A << 24);
								}
								else if (p < 1)
								{
									return BestColor(bv + av * p, s.A);
								}
							}
						}
						else if (wb <= 0)
						{
							if (asv <= aa)
							{
								float p = asv / aa;
								return BestColor(av * p, s.A);
							}
							else
							{
								// edge of the triangle near A
								float p = Vector.Dot(sv - av, bv) / bb;
								if (p < 0)
								{
									return ColorBgra.FromUInt32(a1.Bgra | (uint)s.A << 24);
								}
								else if (p < 1)
								{
									return BestColor(av + bv * p, s.A);
								}
							}
						}
						else if (wa > 1)
						{
							if (wb < 1)
							{
								// far edge of the triangle near B
								float p = Vector.Dot(sv - av, bv) / bb;
								if (p < 1)
								{
									return BestColor(av + bv * p, s.A);
								}
							}
						}
						else if (wb > 1)
						{
							// far edge of the triangle near A
							float p = Vector.Dot(sv - bv, av) / aa;
							if (p < 1)
							{
								return BestColor(bv + av * p, s.A);
							}
						}
						// Inside the triangle
						else return BestColor(av * wa + bv * wb, s.A);

						return ColorBgra.FromUInt32(maxColor.Bgra | (uint)s.A << 24);
					};
				}
			}
		}

		private static ColorBgra BestColor(Vector v, byte a)
		{
			// Example: (510, 255, 0) scales by 0.5 to (255, 127.5, 0), keeping the hue instead of
			// clipping each channel.
			float m = v.Maximum;

			if (m > 255)
			{
				v *= 255 / m;
			}

			return ColorBgra.FromUInt32((v.ToBgraUInt32() & 0xffffff) | (uint)a << 24);
		}

		public unsafe static Adjustment2 SubtractiveDuotone(ColorBgra a, ColorBgra b)
		{
			a.Bgra = ~a.Bgra;
			b.Bgra = ~b.Bgra;
			Func<ColorBgra, ColorBgra> adt = AdditiveDuotone(a, b);
			return delegate (ColorBgra* source, ColorBgra* destination, int count) {
				for (int i = count; i > 0; i--)
				{
					// Inverting the pixel before and the result after the additive call models
					// inks; the source alpha, inverted twice, comes back unchanged.
					destination->Bgra = ~adt(ColorBgra.FromUInt32(~source->Bgra)).Bgra;
					source++;
					destination++;
				}
			};
		}
	}
}
