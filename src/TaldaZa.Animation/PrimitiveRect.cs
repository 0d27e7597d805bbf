/*
 * Draws an axis-aligned pixel rectangle as a filled, optionally textured quad or as an outline.
 * The constructor converts its corners once into clip-space vertices, which a BasicEffect then
 * draws. Fill and Frame recolor all four vertices on each call, then draw either two triangles or
 * four lines from them. The SpriteBatch overloads end the batch around the draw and begin it
 * again.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
	/// <summary>
	/// An efficient animatable shape (which cannot rotate).
	/// </summary>
	public class PrimitiveRect
	{
		public Microsoft.Xna.Framework.Rectangle Position { get; private set; }
		public BasicEffect Effect;
		public VertexPositionColorTexture[] GpuVertices;
		public short[] Indices;
		/// <summary>
		/// Index pairs for the top, right, bottom and left edges, which Frame draws as four lines.
		/// </summary>
		public short[] FrameIndices = new short[] { 0, 1, 1, 2, 2, 3, 3, 0};

		public PrimitiveRect (GraphicsDevice dev, Rectangle pos)
		{
			Position = pos;
			Effect = new BasicEffect (dev);
			GpuVertices = new VertexPositionColorTexture [4];
			Indices = new short[] { 0, 1, 2, 0, 2, 3 };

			// -- initialize gpu vertices
			for (int i = 0; i < 4; ++i)
			{
				// Vertices run clockwise from top-left: 0 top-left, 1 top-right, 2 bottom-right, 3
				// bottom-left.
				int xpos = i == 0 || i == 3 ? pos.Left : pos.Right;
				int ypos = i == 0 || i == 1 ? pos.Top : pos.Bottom;

				// -- make enough room for the position vector
				GpuVertices [i] = new VertexPositionColorTexture ();
				GpuVertices [i].Position = new Vector3();

				// -- assign the texel coordinate based on whether this is a top or a bottom vertex
				GpuVertices [i].TextureCoordinate.X = i == 0 || i == 3 ? 0 : 1;
				GpuVertices [i].TextureCoordinate.Y = i == 0 || i == 1 ? 0 : 1;

				// -- convert the pixel coordinates into screen coordinates
				if (xpos == 0)
				{
					// Edges lying exactly on the viewport border are placed just outside the -1 to
					// 1 clip range.
					GpuVertices [i].Position.X = -1.0001f;
				}
				else if (xpos == dev.Viewport.Width)
				{
					GpuVertices [i].Position.X = 1.0001f;
				}
				else
				{
					// Pixels map onto -1 to 1; on a 480-wide viewport, x 240 gives 240*2/480-1 =
					// 0.
					GpuVertices [i].Position.X = (float) ((double) xpos * 2 / dev.Viewport.Width - 1);
				}

				if (ypos == 0)
				{
					GpuVertices [i].Position.Y = 1.0001f;
				}
				else if (ypos == dev.Viewport.Height)
				{
					GpuVertices [i].Position.Y = -1.0001f;
				}
				else
				{
					// Y is flipped because clip space grows upward; y 200 of 800 gives 1 - 400/800
					// = 0.5.
					GpuVertices [i].Position.Y = (float) (1 - ypos * 2 / (double) dev.Viewport.Height);
				}

				GpuVertices [i].Position.Z = 0;
			}
		}

		public void Fill (GraphicsDevice dev, Texture2D texture, Color color)
		{
			Effect.Texture = texture;
			Effect.TextureEnabled = texture != null;
			Effect.VertexColorEnabled = true;
			
			for (int i = 0; i < 4; ++i)
			{
				GpuVertices [i].Color = color;
			}
			
			Effect.CurrentTechnique.Passes [0].Apply ();
			// The six indices make two triangles, 0-1-2 and 0-2-3, which cover the quad.
			dev.DrawUserIndexedPrimitives<VertexPositionColorTexture> (PrimitiveType.TriangleList, 
				GpuVertices, 0, GpuVertices.Length, Indices, 0, 2, VertexPositionColorTexture.VertexDeclaration);
		}

		public void Fill (SpriteBatch spriteBatch, Texture2D texture, Color color)
		{
			// Any sprites queued so far are flushed first, and Begin is called again with default
			// settings rather than the caller's.
			spriteBatch.End ();
			Fill (spriteBatch.GraphicsDevice, texture, color);
			spriteBatch.Begin ();
		}

		public void Frame (GraphicsDevice dev, Color color)
		{
			Effect.Texture = null;
			Effect.TextureEnabled = false;
			Effect.VertexColorEnabled = true;
			
			for (int i = 0; i < 4; ++i)
			{
				GpuVertices [i].Color = color;
			}
			
			Effect.CurrentTechnique.Passes [0].Apply ();
			dev.DrawUserIndexedPrimitives<VertexPositionColorTexture> (PrimitiveType.LineList, 
				GpuVertices, 0, GpuVertices.Length, FrameIndices, 0, 4, VertexPositionColorTexture.VertexDeclaration);
		}

		public void Frame (SpriteBatch spriteBatch, Color color)
		{
			spriteBatch.End ();
			Frame (spriteBatch.GraphicsDevice, color);
			spriteBatch.Begin ();
		}
	}
}
