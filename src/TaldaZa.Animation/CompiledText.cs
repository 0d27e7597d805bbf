using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
	// SHELL (issue 3): replaced by the real CompiledText.
	public class CompiledText
	{
		public enum MarkupType { HtmlMarkup }
		[Flags] public enum Attributes { None = 0, Center = 1 }
		public class Style
		{
			public SpriteFont Font;
			public Attributes TextAttributes;
			public Style(SpriteFont font) { Font = font; }
		}

		public int Width { get { return 0; } }
		public int Height { get { return 0; } }
		public Rectangle Dimensions { get { return Rectangle.Empty; } }

		public CompiledText(string text, MarkupType markup, Style style, int width = 0) { }
		public void Draw(SpriteBatch spriteBatch, Rectangle target, Color textColor, Color accentColor) { }
		public void ForceVerticalFit(int height) { }
	}
}
