/*
 * Holds a texture that is loaded on first use of Texture, either as a PNG from a TextureStream or
 * through a ContentManager, and kept until Dispose.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace TaldaZa.Animation
{
	public class LoadableTexture : IDisposable
	{
		protected Texture2D _texture;
		protected ContentManager _content;
		protected TextureStream _stream;
		protected string _name;

		public Texture2D Texture
		{
			get
			{
				return Load();
			}
		}

		public LoadableTexture(TextureStream stream, string name)
		{
			_stream = stream;
			_name = name;
		}

		public LoadableTexture(ContentManager content, string name)
		{
			_content = content;
			_name = name;
		}

		/// <summary>
		/// Releases the texture and clears the field, so the next use of Texture loads it again
		/// from the same source.
		/// </summary>
		public void Dispose()
		{
			if (_texture != null)
			{
				_texture.Dispose();
			}

			_texture = null;
		}

		protected Texture2D Load()
		{
			if (_texture == null)
			{
				if (_stream != null)
				{
					_texture = _stream.LoadPng(_name);
				}
				else
				{
					_texture = _content.Load<Texture2D>(_name);
				}
			}

			return _texture;
		}
	}
}
