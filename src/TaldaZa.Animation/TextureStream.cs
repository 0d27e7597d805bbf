/*
 * Loads PNG files from the content manager's root folder and converts them to premultiplied alpha
 * on the graphics device. LoadPng reads the raw texture and, under an optional shared lock,
 * renders it twice onto a new render target: the first pass writes colour multiplied by alpha, and
 * the second writes the alpha unchanged. It then disposes the raw texture. The constructor
 * prepares the sprite batch and both blend states once, and every conversion reuses them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Threading;

namespace TaldaZa.Animation
{
	public class TextureStream
	{
		public TextureStream(GraphicsDevice dev, ContentManager mgr, object spriteBatchLock)
		{
			_dev = dev;
			_mgr = mgr;
			_spriteBatchLock = spriteBatchLock;

			_spriteBatch = new SpriteBatch(dev);

			// The colour pass writes only RGB, with the destination weighted to zero and the
			// source scaled by its own alpha. A pixel (200,100,50) with alpha 128 becomes about
			// (100,50,25).
			_blendColor = new BlendState();
			_blendColor.ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue;
			_blendColor.AlphaDestinationBlend = Blend.Zero;
			_blendColor.ColorDestinationBlend = Blend.Zero;
			_blendColor.AlphaSourceBlend = Blend.SourceAlpha;
			_blendColor.ColorSourceBlend = Blend.SourceAlpha;

			// The alpha pass writes only the alpha channel, copying the source alpha as-is. This
			// leaves the RGB from the colour pass intact.
			_blendAlpha = new BlendState();
			_blendAlpha.ColorWriteChannels = ColorWriteChannels.Alpha;
			_blendAlpha.AlphaDestinationBlend = Blend.Zero;
			_blendAlpha.ColorDestinationBlend = Blend.Zero;
			_blendAlpha.AlphaSourceBlend = Blend.One;
			_blendAlpha.ColorSourceBlend = Blend.One;
		}

		public Texture2D LoadPng(string name)
		{
			Texture2D raw = LoadPngNonPremultiplied(name);
			bool lockWasTaken = false;

			try
			{
				// The lock is taken only when one was supplied. The ref flag ensures Exit runs
				// only if Enter actually succeeded, even when an exception occurs.
				if (_spriteBatchLock != null)
					System.Threading.Monitor.Enter(_spriteBatchLock, ref lockWasTaken);

				return PremultiplyTexture(raw);
			}
			finally
			{
				if (lockWasTaken)
					System.Threading.Monitor.Exit(_spriteBatchLock);
				// The raw texture is disposed in every case. The returned render target holds its
				// own rendered copy, so the raw texture is no longer needed.
				raw.Dispose();
			}
		}

		public Texture2D LoadPngNonPremultiplied(string name)
		{
			Texture2D dst = null;

			// The file path is the content root, a backslash, the name, and ".png".
			using (var stream = TitleContainer.OpenStream(_mgr.RootDirectory + @"\" + name + ".png"))
				dst = Texture2D.FromStream(_dev, stream);

			return dst;
		}

		public Texture2D PremultiplyTexture(Texture2D source)
		{
			// The render target has the source's size, so drawing to source.Bounds fills it
			// exactly.
			RenderTarget2D dst = new RenderTarget2D(_dev, source.Width, source.Height);

			// set the texture
			_dev.SetRenderTarget(dst);

			// full clear
			_dev.Clear(Color.Black);

			// blit the original image into the color channels, multiplied by its alpha

			_spriteBatch.Begin(SpriteSortMode.Immediate, _blendColor);
			_spriteBatch.Draw(source, source.Bounds, Color.White);
			_spriteBatch.End();

			// now blit the alpha channel, and do the final pass

			_spriteBatch.Begin(SpriteSortMode.Immediate, _blendAlpha);
			_spriteBatch.Draw(source, source.Bounds, Color.White);
			_spriteBatch.End();

			// and reset the texture into the device for normal use
			_dev.SetRenderTarget(null);

			return dst;
		}

		protected GraphicsDevice _dev;
		protected ContentManager _mgr;

		protected SpriteBatch _spriteBatch;
		protected BlendState _blendColor;
		protected BlendState _blendAlpha;

		protected object _spriteBatchLock;
	}
}
