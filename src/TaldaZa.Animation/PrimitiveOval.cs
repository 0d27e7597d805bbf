/*
 * Builds an ellipse that fits a screen rectangle as a triangle fan in clip space, then draws it
 * filled (textured or not) or as an outline through a BasicEffect. Vertex 0 is the centre and the
 * others lie on the rim, with texture coordinates mapping the unit circle onto the texture. Vertex
 * positions are computed once from the viewport size at construction, and colour is written into
 * the vertices only when it changes.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace TaldaZa.Animation
{
	public class PrimitiveOval
	{
		public Rectangle Position;
		public VertexPositionColorTexture[] GpuVertices;
		public BasicEffect Effect;
		public short[] FillIndices;
		public short[] FrameIndices;
		protected int _numVertices;
		protected int _numTriangles;
		protected Color _lastColor = Color.Transparent;

		public PrimitiveOval(GraphicsDevice dev, Rectangle pos)
		{
			// The vertex count grows with the rectangle's size; a 100x50 rectangle gives 300 / 5 +
			// 1 = 61 vertices, so 60 rim points and 60 triangles.
			_numVertices = (pos.Width + pos.Height) * 2 / 5 + 1;
			_numTriangles = _numVertices - 1;
			Position = pos;
			Effect = new BasicEffect(dev);
			GpuVertices = new VertexPositionColorTexture[_numVertices];
			FillIndices = new short[_numTriangles * 3];
			FrameIndices = new short[_numTriangles * 2];

			for (int i = 0; i < _numVertices; i++)
			{
				double angle;
				float x = Position.Center.X;
				float y = Position.Center.Y;
				float u = 0.5f;
				float v = 0.5f;

				if (i > 0)
				{
					// Rim vertex i sits at angle i * 2π / (n - 1), so the last rim vertex lands at
					// 2π, the same point where the rim starts.
					angle = i * Math.PI * 2 / (_numVertices - 1);
					x += (float)Math.Cos(angle) * Position.Width / 2;
					// Y is subtracted because screen y grows downward; v follows the same rule so
					// the texture is not mirrored.
					y -= (float)Math.Sin(angle) * Position.Height / 2;
					u += (float)Math.Cos(angle) * 0.5f;
					v -= (float)Math.Sin(angle) * 0.5f;
				}

				GpuVertices[i] = new VertexPositionColorTexture();
				GpuVertices[i].Position = new Vector3();
				GpuVertices[i].TextureCoordinate.X = u;
				GpuVertices[i].TextureCoordinate.Y = v;
				// Maps pixels to clip space: x from 0..width becomes -1..1, and y is flipped so
				// pixel 0 becomes +1.
				GpuVertices[i].Position.X = x / dev.Viewport.Width * 2 - 1;
				GpuVertices[i].Position.Y = y / dev.Viewport.Height * -2 + 1;
				GpuVertices[i].Position.Z = 0;
			}

			for (int i = 0; i < _numTriangles; i++)
			{
				FillIndices[i * 3] = 0;
				// Triangle i joins the centre with rim points i + 1 and i + 2; the modulo wraps
				// the last triangle back to rim point 1 to close the fan. The outline uses the
				// same rim pairs as line segments.
				FillIndices[i * 3 + 2] = (short)(i % (_numVertices - 1) + 1);
				FillIndices[i * 3 + 1] = (short)((i + 1) % (_numVertices - 1) + 1);
				FrameIndices[i * 2] = (short)(i % (_numVertices - 1) + 1);
				FrameIndices[i * 2 + 1] = (short)((i + 1) % (_numVertices - 1) + 1);
			}
		}

		public void Fill(GraphicsDevice dev, Texture2D texture, Color color)
		{
			Effect.Texture = texture;
			Effect.TextureEnabled = texture != null;
			Effect.VertexColorEnabled = true;
			recolor(color);
			Effect.CurrentTechnique.Passes[0].Apply();
			dev.DrawUserIndexedPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, GpuVertices, 0, GpuVertices.Length, FillIndices, 0, _numTriangles, VertexPositionColorTexture.VertexDeclaration);
		}

		/// <summary>
		/// The sprite batch is ended before drawing and restarted with Begin() using default
		/// arguments.
		/// </summary>
		public void Fill(SpriteBatch spriteBatch, Texture2D texture, Color color)
		{
			spriteBatch.End();
			Fill(spriteBatch.GraphicsDevice, texture, color);
			spriteBatch.Begin();
		}

		public void Frame(GraphicsDevice dev, Color color)
		{
			Effect.Texture = null;
			Effect.TextureEnabled = false;
			Effect.VertexColorEnabled = true;
			recolor(color);
			Effect.CurrentTechnique.Passes[0].Apply();
			dev.DrawUserIndexedPrimitives<VertexPositionColorTexture>(PrimitiveType.LineList, GpuVertices, 0, GpuVertices.Length, FrameIndices, 0, _numTriangles, VertexPositionColorTexture.VertexDeclaration);
		}

		public void Frame(SpriteBatch spriteBatch, Color color)
		{
			spriteBatch.End();
			Frame(spriteBatch.GraphicsDevice, color);
			spriteBatch.Begin();
		}

		protected void recolor(Color color)
		{
			// Rewrites vertex colours only when the colour differs from the last one used.
			if (color != _lastColor)
			{
				_lastColor = color;

				for (int i = 0; i < _numVertices; i++)
				{
					GpuVertices[i].Color = color;
				}
			}
		}
	}
}
