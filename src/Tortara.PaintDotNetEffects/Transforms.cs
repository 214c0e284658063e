/*
 * Composes image operations as Layer delegates over pixel coordinates, each new Layer lazily
 * sampling its source when called. Adjust applies a per-pixel Adjustment, FadeEdge scales alpha
 * near the edges, and the two blurs average a circular neighbourhood. SmartBlur restricts that
 * average to pixels close in colour to the centre and uses the private squared-distance helper for
 * the test.
 */
using System;
using System.Drawing;
using PaintDotNet;
using Pixel = PaintDotNet.ColorBgra;
namespace Tortara.PaintDotNetEffects
{
	public static class Transforms
	{
		public static Layer Adjust (this Layer source, Adjustment adjustment)
		{
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (adjustment == null) {
				throw new ArgumentNullException("adjustment");
			}
			return new Layer(delegate(int x, int y)
			{
				return adjustment(source(x, y));
			});
		}
		/// <summary>
		/// Alpha is multiplied by ((d+1)/(width+1))^power, where d is the distance to the nearest
		/// edge; with width 3 and power 1, d = 0, 1, 2 give 0.25, 0.5, 0.75, and deeper pixels are
		/// untouched.
		/// </summary>
		public static Layer FadeEdge (this Layer source, Size size, int width, double power)
		{
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (width <= 0) {
				return source;
			}
			var factors = new float[width];
			for (int i = 0; i < factors.Length; i++) {
				factors [i] = (float)Math.Pow ((double)(i + 1) / (double)(width + 1), power);
			}
			return new Layer (delegate(int x, int y) {
				int distFromFrame = x < y ? x : y;
				int ty = size.Width - 1 - x;
				distFromFrame = ty < distFromFrame ? ty : distFromFrame;
				ty = size.Height - 1 - y;
				distFromFrame = ty < distFromFrame ? ty : distFromFrame;
				var pixel = source(x, y);
				if (distFromFrame < width) {
					pixel.A = (byte)(pixel.A * factors [distFromFrame]);
				}
				return pixel;
			});
		}
		public static Layer AverageBlur (this Layer source, double radius)
		{
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (radius < 1.0) {
				return source;
			}
			// The disc is dx² + dy² ≤ (int)(radius²); radius 1.5 gives 2 and takes nine pixels,
			// the full 3×3 square.
			int radiusSqr = (int)(radius * radius);
			int radiusFloor = (int)Math.Floor (radius);
			return new Layer (delegate(int x, int y) {
				// Starts by counting the centre-column pixel of every row, each added before its
				// inner loop.
				int neighbours = radiusFloor * 2 + 1;
				int sumA = 0;
				int sumR = 0;
				int sumG = 0;
				int sumB = 0;
				for (int dy = -radiusFloor; dy <= radiusFloor; ++dy) {
					int yy = y + dy;
					var sp = source(x, yy);
					sumA += sp.A;
					sumR += sp.R;
					sumG += sp.G;
					sumB += sp.B;
					int dxMax = dy * dy;
					// Adding 2·dx − 1 to dy² makes dxMax equal dy² + dx², since the odd numbers
					// sum to squares, so the loop stops at the disc boundary without multiplying.
					for (int dx = 1; (dxMax += 2 * dx - 1) <= radiusSqr; ++dx) {
						var lp = source(x - dx, yy);
						var rp = source(x + dx, yy);
						sumA += lp.A + rp.A;
						sumR += lp.R + rp.R;
						sumG += lp.G + rp.G;
						sumB += lp.B + rp.B;
						neighbours += 2;
					}
				}
				// Adding half the count before dividing rounds to nearest instead of truncating.
				int offset = neighbours / 2;
				return new ColorBgra {
					A = (byte)((sumA + offset) / neighbours),
					R = (byte)((sumR + offset) / neighbours),
					G = (byte)((sumG + offset) / neighbours),
					B = (byte)((sumB + offset) / neighbours)
				};
			});
		}
		public static Layer SmartBlur (this Layer source, double radius, double strength)
		{
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (radius < 1.0 || strength <= 0.0) {
				return source;
			}
			if (strength >= 1.0) {
				return AverageBlur (source, radius);
			}
			// 4·255² is the largest possible DistSquare, so strength is a fraction of the maximum
			// four-channel distance; 0.5 admits pixels up to distance 255.
			int strengthi = (int)(strength * strength * (4 * 255 * 255));
			int radiusSqr = (int)(radius * radius);
			int radiusFloor = (int)Math.Floor (radius);
			return new Layer (delegate(int x, int y) {
				int neighbours = 0;
				int sumA = 0;
				int sumR = 0;
				int sumG = 0;
				int sumB = 0;
				var cp = source(x, y);
				for (int dy = -radiusFloor; dy <= radiusFloor; ++dy) {
					int yy = y + dy;
					var sp = source(x, yy);
					if (DistSquare (cp, sp) <= strengthi) {
						sumA += sp.A;
						sumR += sp.R;
						sumG += sp.G;
						sumB += sp.B;
						++neighbours;
					}
					int dxMax = dy * dy;
					for (int dx = 1; (dxMax += 2 * dx - 1) <= radiusSqr; ++dx) {
						sp = source(x - dx, yy);
						if (DistSquare (cp, sp) <= strengthi) {
							sumA += sp.A;
							sumR += sp.R;
							sumG += sp.G;
							sumB += sp.B;
							++neighbours;
						}
						sp = source(x + dx, yy);
						if (DistSquare (cp, sp) <= strengthi) {
							sumA += sp.A;
							sumR += sp.R;
							sumG += sp.G;
							sumB += sp.B;
							++neighbours;
						}
					}
				}
				// The centre pixel has distance 0 and always qualifies, so neighbours is at least
				// one.
				int offset = neighbours / 2;
				return new ColorBgra {
					A = (byte)((sumA + offset) / neighbours),
					R = (byte)((sumR + offset) / neighbours),
					G = (byte)((sumG + offset) / neighbours),
					B = (byte)((sumB + offset) / neighbours)
				};
			});
		}
		/// <summary>
		/// Squared Euclidean distance over all four channels, alpha included.
		/// </summary>
		static int DistSquare (Pixel center, Pixel c)
		{
			int dSquare, d = c.B - center.B;
			dSquare = d * d;
			d = c.G - center.G;
			dSquare += d * d;
			d = c.R - center.R;
			dSquare += d * d;
			d = c.A - center.A;
			dSquare += d * d;
			return dSquare;
		}
	}
}
