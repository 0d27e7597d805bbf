/*
 * Draws a texture stretched over any four-cornered shape as a grid of triangles. The constructor
 * picks a grid of about one point per 25 pixels, at least 2 by 2, fills in texture coordinates and
 * triangle indices, and calls Recalculate. Recalculate places each grid point by bilinear
 * interpolation between the corners and converts pixels to clip space. It has to run again after
 * Points changes. Draw binds the texture and renders the indexed triangle list.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace TaldaZa.Animation
{
	public class TexturedQuad
	{
		public Point[] Points;
		public VertexPositionColorTexture[] GpuVertices;
		public BasicEffect Effect;
		public int PointsAcross, PointsHigh;

		protected short[] Indices;

		/// <summary>
		/// The corners go top-left, top-right, bottom-right, bottom-left, matching how Recalculate
		/// interpolates Points.
		/// </summary>
		public TexturedQuad( GraphicsDevice dev,  int x1, int y1, int x2, int y2, int x3, int y3, int x4, int y4 )
		{
			int xWidth = Math.Max(x2, x3) - Math.Min(x1, x4);
			int yWidth = Math.Max(y3, y4) - Math.Min(y1, y2);

			// For example, a span of 100 pixels gives 4 points across, and anything under 50
			// pixels gives the minimum of 2.
			PointsAcross = Math.Max(2, xWidth / 25);
			PointsHigh = Math.Max(2, yWidth / 25);

			Effect = new BasicEffect(dev);

			Indices = new short[(PointsAcross-1)*(PointsHigh-1) * 2 *3];
			GpuVertices = new VertexPositionColorTexture[PointsAcross * PointsHigh];

			Points = new Point[4];
			Points[0] = new Point(x1, y1);
			Points[1] = new Point(x2, y2);
			Points[2] = new Point(x3, y3);
			Points[3] = new Point(x4, y4);

			int at = 0;
			for (int i = 0; i < (PointsAcross*PointsHigh); i++)
			{
				GpuVertices[i] = new VertexPositionColorTexture();
				GpuVertices[i].Position = new Vector3();
				GpuVertices[i].Color = Color.White;
				GpuVertices[i].TextureCoordinate.X = (float)(i % PointsAcross) / (PointsAcross - 1);
				GpuVertices[i].TextureCoordinate.Y = (float)(i / PointsAcross) / (PointsHigh - 1);

				// Each point that is not in the last column or the last row starts a cell, which
				// is split into two triangles.
				if ((i+1) % (PointsAcross) != 0 && i / (PointsAcross) != PointsHigh - 1)
				{
					Indices[at++] = (short)(i);
					Indices[at++] = (short)(i+1);
					Indices[at++] = (short)(i+PointsAcross);

					Indices[at++] = (short)(i+1);
					Indices[at++] = (short)(i+PointsAcross+1);
					Indices[at++] = (short)(i+PointsAcross);
				}
			}

			Recalculate(dev);
		}

		public void Recalculate( GraphicsDevice dev )
		{
			int at = 0;
			for (int j = 0; j < PointsHigh; j++)
			{
				// xm1 and xm2 are the left and right edge points of row j, taken from the side
				// edges.
				float xm1 = Points[0].X + (float)(Points[3].X - Points[0].X) * j / (PointsHigh-1);
				float xm2 = Points[1].X + (float)(Points[2].X - Points[1].X) * j / (PointsHigh-1);
				for (int i = 0; i < PointsAcross; i++)
				{
					// ym1 and ym2 are the top and bottom edge points of column i.
					float ym1 = Points[0].Y + (float)(Points[1].Y - Points[0].Y) * i / (PointsAcross-1);
					float ym2 = Points[3].Y + (float)(Points[2].Y - Points[3].Y) * i / (PointsAcross-1);

					float x = xm1 + (xm2 - xm1) * i / (PointsAcross-1);
					float y = ym1 + (ym2 - ym1) * j / (PointsHigh-1);

					// Pixels map to clip space from -1 to 1 with Y flipped. For example, x = 200
					// on an 800-wide back buffer gives -0.5.
					GpuVertices[at].Position.X = x / dev.PresentationParameters.BackBufferWidth * 2f - 1;
					GpuVertices[at].Position.Y = y / dev.PresentationParameters.BackBufferHeight * -2f + 1;
					GpuVertices[at].Position.Z = 0f;

					at++;
				}
			}
		}

		public void Draw( GraphicsDevice dev,  Texture2D img )
		{
			Effect.Texture = img;
			Effect.TextureEnabled = true;
			// The vertex colours are white, so the texture draws unaltered.
			Effect.VertexColorEnabled = true;

			Draw(dev);
		}
		
		protected void Draw( GraphicsDevice dev )
		{
			Effect.CurrentTechnique.Passes[0].Apply();
			// Each grid cell contributes two triangles to the primitive count.
			dev.DrawUserIndexedPrimitives<VertexPositionColorTexture>(
			  PrimitiveType.TriangleList, GpuVertices, 0, GpuVertices.Length,
			  Indices, 0, (PointsAcross-1)*(PointsHigh-1) * 2, VertexPositionColorTexture.VertexDeclaration );
		}
	}
}
