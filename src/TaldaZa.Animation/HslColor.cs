using System;
using Microsoft.Xna.Framework;

namespace TaldaZa.Animation
{
	/// <summary>
	/// A colour as hue, saturation and lightness, each on a scale of 0 to 255 (the hue goes once round the colour circle).
	/// </summary>
	public struct HslColor
	{
		public byte H { get; set; }
		public byte L { get; set; }
		byte S;
		byte A;

		public HslColor(Color color)
			: this()
		{
			int max = Math.Max(color.R, Math.Max(color.G, color.B));
			int min = Math.Min(color.R, Math.Min(color.G, color.B));
			int delta = max - min;
			A = color.A;
			L = (byte)((max + min) / 2);
			// Greys keep H and S at 0.
			if (delta == 0)
				return;
			// Pure red (255, 0, 0) gives L = 127 and S = 255 * 255 / 255 = 255; from the middle
			// lightness up the divisor is 510 - max - min instead.
			S = (byte)(255 * delta / (L < 128 ? max + min : 510 - max - min));
			double hue;
			if (max == color.R)
				hue = (double)(color.G - color.B) / delta;
			else if (max == color.G)
				hue = 2 + (double)(color.B - color.R) / delta;
			else
				hue = 4 + (double)(color.R - color.G) / delta;
			if (hue < 0)
				hue += 6;
			// Hue comes out in sixths of a turn, 0 to under 6, scaled to 256 steps a turn; the Min
			// stops a rounded 256 from wrapping to 0.
			H = (byte)Math.Min(255, Math.Round(hue * 256 / 6));
		}

		public Color ToColor()
		{
			double l = L / 255.0;
			double s = S / 255.0;
			double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
			double p = 2 * l - q;
			// Dividing by 256, not 255, keeps H = 255 just short of a full turn.
			double h = H / 256.0;
			return new Color((int)Math.Round(255 * hueToChannel(p, q, h + 1 / 3.0)), (int)Math.Round(255 * hueToChannel(p, q, h)),
				(int)Math.Round(255 * hueToChannel(p, q, h - 1 / 3.0)), A);
		}

		/// <summary>
		/// This colour with its hue, saturation and lightness moved by the given amounts, each kept within 0 to 255.
		/// </summary>
		public Color Adjust(int dH, int dS, int dL)
		{
			HslColor adjusted = this;
			// Hue is clamped like the others, not wrapped round the circle, so 250 + 10 gives 255.
			adjusted.H = (byte)MathHelper.Clamp(H + dH, 0, 255);
			adjusted.S = (byte)MathHelper.Clamp(S + dS, 0, 255);
			adjusted.L = (byte)MathHelper.Clamp(L + dL, 0, 255);
			return adjusted.ToColor();
		}

		static double hueToChannel(double p, double q, double t)
		{
			if (t < 0)
				t += 1;
			if (t > 1)
				t -= 1;
			if (t < 1 / 6.0)
				return p + (q - p) * 6 * t;
			if (t < 1 / 2.0)
				return q;
			if (t < 2 / 3.0)
				return p + (q - p) * (2 / 3.0 - t) * 6;
			return p;
		}
	}
}
