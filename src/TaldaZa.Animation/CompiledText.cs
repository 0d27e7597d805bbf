using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
	/// <summary>
	/// Text laid out once in a SpriteFont, wrapped at word breaks to a width (0: not wrapped), and drawn as often as needed.
	/// The markup is a little HTML: &lt;b&gt;bold&lt;/b&gt; (drawn twice, one pixel apart), &lt;i&gt;accent&lt;/i&gt; (drawn in
	/// the accent colour: a SpriteFont has no slanted face), &lt;p&gt; and "\n" start a new line; spaces between words collapse.
	/// Anything else between '&lt;' and '&gt;', or an unclosed or unopened tag, throws a TextFormatException.
	/// </summary>
	public class CompiledText
	{
		public enum MarkupType { HtmlMarkup }

		[Flags]
		public enum Attributes { Center = 1 }

		public class Style
		{
			public SpriteFont Font;
			public Attributes TextAttributes;

			public Style(SpriteFont font)
			{
				Font = font;
			}
		}

		// -- one run of text in one look, at its place in its line
		protected struct Span
		{
			public string Text;
			public bool Bold;
			public bool Accent;
			public bool IsSpace;
			public bool IsBreak;
			public int X;
			public int Line;
		}

		protected Style _style;
		protected int _wrapWidth;
		protected List<Span> _spans = new List<Span>();
		protected List<int> _lineWidths = new List<int>();

		public CompiledText(string text, MarkupType markup, Style style, int width = 0)
		{
			_style = style;
			_wrapWidth = width;
			layout(parse(text));
		}

		/// <summary>
		/// The width of the widest line, in pixels.
		/// </summary>
		public int Width { get; protected set; }

		public int Height
		{
			get { return _lineWidths.Count * _style.Font.LineSpacing; }
		}

		/// <summary>
		/// Where the text lies within the width it was laid out in.
		/// </summary>
		public Rectangle Dimensions
		{
			get
			{
				int layoutWidth = _wrapWidth > 0 ? _wrapWidth : Width;
				return new Rectangle(isCentered ? (layoutWidth - Width) / 2 : 0, 0, Width, Height);
			}
		}

		public void Draw(SpriteBatch spriteBatch, Rectangle target, Color textColor, Color accentColor)
		{
			// -- the accent fades with the text
			accentColor = accentColor * (textColor.A / 255f);
			foreach (Span span in _spans)
			{
				int x = target.X + span.X + (isCentered ? (target.Width - _lineWidths[span.Line]) / 2 : 0);
				var position = new Vector2(x, target.Y + span.Line * _style.Font.LineSpacing);
				Color color = span.Accent ? accentColor : textColor;
				spriteBatch.DrawString(_style.Font, span.Text, position, color);
				if (span.Bold)
					spriteBatch.DrawString(_style.Font, span.Text, position + Vector2.UnitX, color);
			}
		}

		/// <summary>
		/// Drops the lines that go below the given height.
		/// </summary>
		public void ForceVerticalFit(int height)
		{
			int lines = height / _style.Font.LineSpacing;
			if (lines >= _lineWidths.Count)
				return;
			_spans.RemoveAll(span => span.Line >= lines);
			_lineWidths.RemoveRange(lines, _lineWidths.Count - lines);
			Width = 0;
			foreach (int lineWidth in _lineWidths)
				Width = Math.Max(Width, lineWidth);
		}

		protected bool isCentered
		{
			get { return (_style.TextAttributes & Attributes.Center) != 0; }
		}

		/// <summary>
		/// Splits the markup into runs of one look, single spaces and line breaks.
		/// </summary>
		protected List<Span> parse(string text)
		{
			var parts = new List<Span>();
			var run = new StringBuilder();
			int bold = 0, accent = 0;

			for (int ich = 0; ich < text.Length; ich++)
			{
				char c = text[ich];
				if (c == '<' || c == ' ' || c == '\n')
				{
					if (run.Length > 0)
						parts.Add(new Span { Text = run.ToString(), Bold = bold > 0, Accent = accent > 0 });
					run.Length = 0;
				}

				if (c == '<')
				{
					int ichEnd = text.IndexOf('>', ich);
					if (ichEnd < 0)
						throw new TextFormatException("Unclosed '<' at " + ich + " in: " + text);
					string tag = text.Substring(ich + 1, ichEnd - ich - 1).Trim().ToLowerInvariant();
					if (tag == "b")
						bold++;
					else if (tag == "i")
						accent++;
					else if (tag == "/b" && bold > 0)
						bold--;
					else if (tag == "/i" && accent > 0)
						accent--;
					else if (tag == "p")
						parts.Add(new Span { IsBreak = true });
					else
						throw new TextFormatException("Unexpected tag <" + tag + "> in: " + text);
					ich = ichEnd;
				}
				else if (c == '\n')
					parts.Add(new Span { IsBreak = true });
				else if (c == ' ')
					parts.Add(new Span { IsSpace = true });
				else if (c != '\r')
					run.Append(c);
			}

			if (run.Length > 0)
				parts.Add(new Span { Text = run.ToString(), Bold = bold > 0, Accent = accent > 0 });
			if (bold > 0 || accent > 0)
				throw new TextFormatException("Unclosed tag in: " + text);
			return parts;
		}

		/// <summary>
		/// Places the runs in lines, a word (the runs between two spaces) going to the next line when it would pass the wrap width.
		/// </summary>
		protected void layout(List<Span> parts)
		{
			SpriteFont font = _style.Font;
			int spaceWidth = (int)font.MeasureString(" ").X;
			int x = 0;
			bool lineEmpty = true, spaceBefore = false;

			for (int i = 0; i < parts.Count; )
			{
				if (parts[i].IsBreak)
				{
					endLine(ref x, ref lineEmpty);
					spaceBefore = false;
					i++;
					continue;
				}
				if (parts[i].IsSpace)
				{
					spaceBefore = true;
					i++;
					continue;
				}

				int end = i;
				var widths = new List<int>();
				int wordWidth = 0;
				for (; end < parts.Count && !parts[end].IsBreak && !parts[end].IsSpace; end++)
				{
					widths.Add((int)Math.Ceiling(font.MeasureString(parts[end].Text).X) + (parts[end].Bold ? 1 : 0));
					wordWidth += widths[widths.Count - 1];
				}

				if (!lineEmpty && _wrapWidth > 0 && x + spaceWidth + wordWidth > _wrapWidth)
					endLine(ref x, ref lineEmpty);
				else if (!lineEmpty && spaceBefore)
					x += spaceWidth;

				for (int k = i; k < end; k++)
				{
					Span span = parts[k];
					span.X = x;
					span.Line = _lineWidths.Count;
					_spans.Add(span);
					x += widths[k - i];
				}
				lineEmpty = false;
				spaceBefore = false;
				i = end;
			}

			if (parts.Count > 0)
				endLine(ref x, ref lineEmpty);
		}

		protected void endLine(ref int x, ref bool lineEmpty)
		{
			_lineWidths.Add(x);
			Width = Math.Max(Width, x);
			x = 0;
			lineEmpty = true;
		}
	}
}
