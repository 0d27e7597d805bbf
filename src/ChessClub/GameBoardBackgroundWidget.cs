/*
 * Renders an 8-by-8 board of SquareSize squares once into an offscreen render target during
 * Update, then draws that cached image at Position each frame. Refresh discards the image so the
 * next Update rebuilds it with the current colors and texture. Update must run before Draw,
 * because Draw uses the image directly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TaldaZa.Animation;

namespace ChessClub
{
	/// <summary>
	/// This widget draws the background of the chess board, either with a
	/// texture applied to the squares or with plain colored squares.
	/// </summary>
	public class GameBoardBackgroundWidget :
		Widget
	{
		#region Public Member Variables

		public Texture2D Texture;

		public Color LightSquareColor;

		public Color DarkSquareColor;

		public int SquareSize;

		#endregion

		#region Implementation: Member Variables

		/// <summary>
		/// Cached board image; null means it must be rendered again on the next Update.
		/// </summary>
		protected RenderTarget2D _image;

		#endregion

		#region Public Member Functions

		public GameBoardBackgroundWidget(Screen screen, int depth)
			: base(screen, depth)
		{
		}

		public void Refresh()
		{
			if (_image != null)
				_image.Dispose();
			_image = null;
		}

		public override void Update(GraphicsDevice device, GameTime gameTime)
		{
			if (_image == null)
			{
				_image = new RenderTarget2D(device, Position.Width, Position.Height, false, SurfaceFormat.Color, DepthFormat.None);

				// The current render targets are saved here so they can be restored once the board
				// has been drawn offscreen.
				RenderTargetBinding[] originals = device.GetRenderTargets();
				device.SetRenderTarget(_image);
				device.Clear(DarkSquareColor);

				for (int iRank = 0;iRank < 8;iRank++)
				{
					// Starting at iRank % 2 picks the light squares: rank 0 gets files 0, 2, 4, 6
					// and rank 1 gets files 1, 3, 5, 7, while the dark squares keep the clear
					// color.
					for (int iFile = iRank % 2;iFile < 8;iFile += 2)
					{
						Rectangle rect = new Rectangle(iFile * SquareSize, iRank * SquareSize, SquareSize, SquareSize);
						PrimitiveRect prim = new PrimitiveRect(device, rect);

						AdjustSquareTexture(prim, Texture, iFile, iRank);
						prim.Fill(device, Texture, LightSquareColor);
					}

					// With a texture, the dark squares are filled too, so they show the texture
					// tinted dark rather than the flat clear color.
					if (Texture != null)
					{
						for (int iFile = 1 - (iRank % 2);iFile < 8;iFile += 2)
						{
							Rectangle rect = new Rectangle(iFile * SquareSize, iRank * SquareSize, SquareSize, SquareSize);
							PrimitiveRect prim = new PrimitiveRect(device, rect);

							AdjustSquareTexture(prim, Texture, iFile, iRank);
							prim.Fill(device, Texture, DarkSquareColor);
						}
					}
				}

				device.SetRenderTargets(originals);
			}

			base.Update(device, gameTime);
		}

		public override void Draw(GraphicsDevice device)
		{
			Screen.SpriteBatch.Draw(_image, Position, Color.White);
		}

		/// <summary>
		/// Maps a square to its one-eighth slice of the texture so that the whole texture spans the
		/// board; for ix 3, iy 2 the slice runs from u 0.375 to 0.5 and v 0.25 to 0.375.
		/// </summary>
		public static void AdjustSquareTexture(PrimitiveRect primitive, Texture2D texture, int ix, int iy)
		{
			if (texture != null)
			{
				float x = ix / 8f;
				float y = iy / 8f;
				float size = 1.0f / 8;

				primitive.GpuVertices[0].TextureCoordinate.X = x; primitive.GpuVertices[0].TextureCoordinate.Y = y;
				primitive.GpuVertices[1].TextureCoordinate.X = x + size; primitive.GpuVertices[1].TextureCoordinate.Y = y;
				primitive.GpuVertices[2].TextureCoordinate.X = x + size; primitive.GpuVertices[2].TextureCoordinate.Y = y + size;
				primitive.GpuVertices[3].TextureCoordinate.X = x; primitive.GpuVertices[3].TextureCoordinate.Y = y + size;
			}
		}

		#endregion
	}
}
