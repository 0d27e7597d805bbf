using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace TaldaZa.Animation
{
    /// <summary>
    /// A reference to an off-screen render target (internal image).
    /// </summary>
    public class ImageBuffer : IDisposable
    {
        protected GraphicsDevice _device;
        protected RenderTarget2D _buffer;

        /// <summary>
        /// The target is reused while device and size match; otherwise the old one is disposed and
        /// replaced, so an earlier returned target must not be kept across a change.
        /// </summary>
        public RenderTarget2D Get(GraphicsDevice device, int width, int height)
        {
            if (!Matches(device, width, height))
            {
                if (_buffer != null)
                    _buffer.Dispose();
                _device = device;
                _buffer = new RenderTarget2D(_device, width, height);
            }
            return _buffer;
        }

        public bool Matches(GraphicsDevice device, int width, int height)
        {
            // With no buffer, only the device is compared.
            if (device != _device)
                return false;
            if (_buffer != null)
                if (_buffer.Width != width || _buffer.Height != height)
                    return false;
            return true;
        }
        public void Dispose()
        {
            if (_buffer != null)
                _buffer.Dispose();
            // Clearing both fields makes the next Get create a new target.
            _buffer = null;
            _device = null;
        }
    }

    /// <summary>
    /// Buffer that is the size of the full visible screen, compensating for whether or not
    /// it is landscape orientation or portrait orientation.
    /// </summary>
    public class FullScreenBuffer : ImageBuffer
    {
        public new RenderTarget2D Get(GraphicsDevice device)
        {
            // The size is read from Configuration on every call, so an orientation change
            // reallocates on the next Get.
            return Get(device, Configuration.ScreenWidth, Configuration.ScreenHeight);
        }

        public new bool Matches(GraphicsDevice device)
        {
            return Matches(device, Configuration.ScreenWidth, Configuration.ScreenHeight);
        }
    }

    /// <summary>
    /// A buffer with a certain fixed width and height.
    /// </summary>
    public class FixedImageBuffer : ImageBuffer
    {
        public int Width;
        public int Height;
        public FixedImageBuffer(int width, int height) {
            Width = width;
            Height = height;
        }
        public new RenderTarget2D Get(GraphicsDevice device)
        {
            // A change to Width or Height takes effect on the next Get, which then reallocates.
            return Get(device, Width, Height);
        }
        public new bool Matches(GraphicsDevice device)
        {
            return Matches(device, Width, Height);
        }
    }
}
