using Microsoft.Xna.Framework;

namespace TaldaZa.Animation
{
	// SHELL (issue 3): replaced by the real HslColor.
	public struct HslColor
	{
		public byte H { get; set; }
		public byte L { get; set; }
		public HslColor(Color color) { H = 0; L = 0; }
		public Color ToColor() { return Color.Black; }
		public Color Adjust(int dH, int dS, int dL) { return Color.Black; }
	}
}
