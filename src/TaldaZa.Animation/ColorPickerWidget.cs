/*
 * A touch colour picker that draws a small swatch of the current Color. Pressing the swatch opens
 * a larger hue and lightness gradient, shown only while that touch is tracked. Dragging over the
 * gradient sets the hue from the vertical position and the lightness from the horizontal position.
 * Releasing fires OnChange, and a tap-and-hold fires OnHold when that event has a handler. Draw
 * builds the gradient geometry lazily, and a layout change throws it away. ProcessTouch colours
 * that geometry on a press, so Draw must have run before the first press.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Input;

namespace TaldaZa.Animation
{
    public class ColorPickerWidget : Widget
    {
        public Color Color;

        /// <summary>
        /// MinLightness and MaxLightness are the lightness at the gradient's left and right edges.
        /// </summary>
        public byte MinLightness = 32;

        public byte MaxLightness = 220;

        /// <summary>
        /// When zero, the touch's own tap-and-hold test is used. Any other value requires the press
        /// to be held that long.
        /// </summary>
        public TimeSpan TapAndHoldTime = TimeSpan.Zero;

        public event ColorPickerWidgetOnChange OnChange;

        public event ColorPickerWidgetOnChange OnHold;

        protected PrimitiveRect _primitive;

        protected Rectangle _pickerPosition;

        protected BasicEffect _pickerEffect;

        protected VertexPositionColorTexture[] _pickerFillVertices;

        protected VertexPositionColorTexture[] _pickerFrameVertices;

        protected short[] _pickerFillIndices;

        /// <summary>
        /// A line list that pairs the corners 0-1, 1-2, 2-3 and 3-0 to close the outline.
        /// </summary>
        protected short[] _pickerFrameIndices = new short[] { 0, 1, 1, 2, 2, 3, 3, 0 };

        protected int _numQuads;

        protected int _numTriangles;

        protected int _numLines;

        protected int _numVertices;

        /// <summary>
        /// The touch this widget has claimed. While it is non-null, Draw shows the gradient.
        /// </summary>
        protected TaldaZa.Input.Touch _trackingTouch;

        public ColorPickerWidget(Screen screen, int depth) : base(screen, depth)
        {
            // On a layout change, onChangedLayout drops the cached geometry so it is rebuilt from
            // the new Position.
            screen.ScreenManager.OnChangedLayout += onChangedLayout;
        }

        public override void ProcessTouch(TaldaZa.Input.Touch touch)
        {
            // Claims only a fresh press inside the swatch that no other widget has handled. It
            // recolours the gradient from the current Color at that moment.
            if (touch.Handler == null && touch.State == TouchLocationState.Pressed && Position.Contains(touch.Current))
            {
                touch.Handler = this;
                _trackingTouch = touch;
                setPickerColors();
            }

            if (touch == _trackingTouch)
            {
                if (TapAndHoldTime == TimeSpan.Zero && touch.IsTapAndHold
                    || TapAndHoldTime != TimeSpan.Zero && touch.IsTapAndHoldFor(TapAndHoldTime))
                {
                    // Hold is consumed only when OnHold has a handler. Clearing the tracked touch
                    // hides the gradient and makes later events from this touch ignored. Without a
                    // handler, tracking continues.
                    if (OnHold != null)
                    {
                        _trackingTouch = null;
                        OnHold();
                        return;
                    }
                }

                // A release hides the gradient. The release position itself does not change the
                // colour.
                if (touch.State == TouchLocationState.Released)
                {
                    _trackingTouch = null;

                    if (OnChange != null)
                    {
                        OnChange();
                        return;
                    }
                }
                else if (_pickerPosition.Contains(touch.Current))
                {
                    // Only H and L are overwritten; the rest of the HSL value comes from the
                    // current Color. For example, with a gradient at Left 0, Top 100, 200 by 280,
                    // and a touch at (100, 170): H = 255*70/280 ≈ 63 and L = 32 + 188*100/200 =
                    // 126.
                    var hsl = new HslColor(Color);
                    hsl.H = (byte)(255 * (touch.Current.Y - _pickerPosition.Top) / _pickerPosition.Height);
                    hsl.L = (byte)(MinLightness + (MaxLightness - MinLightness) * (touch.Current.X - _pickerPosition.Left) / _pickerPosition.Width);
                    Color = hsl.ToColor();
                }
            }
        }

        public override void Draw(GraphicsDevice device)
        {
            if (_primitive == null)
            {
                _primitive = new PrimitiveRect(device, Position);
            }

            if (_pickerEffect == null)
            {
                // Spans five swatch widths and seven swatch heights. It sits entirely left of the
                // swatch, ending half a width before it, and is vertically centred on it. For
                // example, a 40 by 40 swatch at (200, 300) gives a gradient at (-20, 180), 200 by
                // 280.
                _pickerPosition = new Rectangle(Position.Left - Position.Width * 11 / 2, Position.Top - Position.Height * 3, Position.Width * 5, Position.Height * 7);
                // Bands are about 5 pixels tall. A height of 280 gives 56 quads, 112 triangles and
                // 114 vertices.
                _numQuads = _pickerPosition.Height / 5;
                _numTriangles = _numQuads * 2;
                _numVertices = (_numQuads + 1) * 2;

                _pickerEffect = new BasicEffect(device);
                _pickerEffect.Texture = null;
                _pickerEffect.TextureEnabled = false;
                _pickerEffect.VertexColorEnabled = true;

                _pickerFillVertices = new VertexPositionColorTexture[_numVertices];
                _pickerFrameVertices = new VertexPositionColorTexture[4];
                _pickerFillIndices = new short[_numTriangles * 3];

                for (int c = 0; c < _numVertices; c++)
                {
                    // Vertices alternate left and right edges. Pair c/2 is row c/2 of the
                    // numQuads+1 rows, since _numVertices/2 - 1 equals _numQuads.
                    float left = c % 2 == 0? _pickerPosition.Left : _pickerPosition.Right;
                    float top = _pickerPosition.Top + _pickerPosition.Height * (c / 2) / (_numVertices / 2 - 1);
                    _pickerFillVertices[c] = new VertexPositionColorTexture();
                    _pickerFillVertices[c].Position = new Microsoft.Xna.Framework.Vector3();
                    _pickerFillVertices[c].TextureCoordinate.X = c % 2 == 0? 0 : 1;
                    _pickerFillVertices[c].TextureCoordinate.Y = (float) _pickerPosition.Height * (c / 2) / (_numVertices / 2 - 1);
                    // Converts pixels to clip space, with y flipped. On a 480-wide viewport, x 0
                    // becomes -1 and x 480 becomes 1.
                    _pickerFillVertices[c].Position.X = left / device.Viewport.Width * 2 - 1;
                    _pickerFillVertices[c].Position.Y = top / device.Viewport.Height * -2 + 1;
                    _pickerFillVertices[c].Position.Z = 0;
                }

                for (int c = 0; c < 4; c++)
                {
                    // Corners in order: 0 top-right, 1 top-left, 2 bottom-left, 3 bottom-right.
                    float left = c == 0 || c == 3? _pickerPosition.Right : _pickerPosition.Left;
                    float top = c == 0 || c == 1? _pickerPosition.Top : _pickerPosition.Bottom;
                    _pickerFrameVertices[c] = new VertexPositionColorTexture();
                    _pickerFrameVertices[c].Position = new Microsoft.Xna.Framework.Vector3();
                    _pickerFrameVertices[c].TextureCoordinate.X = c == 0 || c == 3? 1 : 0;
                    _pickerFrameVertices[c].TextureCoordinate.Y = c == 0 || c == 1? 0 : 1;
                    _pickerFrameVertices[c].Position.X = left / device.Viewport.Width * 2 - 1;
                    _pickerFrameVertices[c].Position.Y = top / device.Viewport.Height * -2 + 1;
                    _pickerFrameVertices[c].Position.Z = 0;
                }

                int i = 0;
                short v = 0;

                for (int t = 0; t < _numQuads; t++)
                {
                    // Each band between vertex pairs v and v+2 is drawn as two triangles: (v, v+1,
                    // v+2) and (v+1, v+3, v+2).
                    _pickerFillIndices[i++] = v;
                    _pickerFillIndices[i++] = (short) (v + 1);
                    _pickerFillIndices[i++] = (short) (v + 2);
                    _pickerFillIndices[i++] = (short) (v + 1);
                    _pickerFillIndices[i++] = (short) (v + 3);
                    _pickerFillIndices[i++] = (short) (v + 2);
                    v += 2;
                }
            }

            _primitive.Fill(Screen.SpriteBatch, null, Color);
            _primitive.Frame(Screen.SpriteBatch, Configuration.DefaultTextColor);

            if (_trackingTouch != null)
            {
                // The effect's pass must be applied before the user-primitive draws, so that
                // vertex colours are used and texturing is off.
                _pickerEffect.CurrentTechnique.Passes[0].Apply();
                device.DrawUserIndexedPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, _pickerFillVertices, 0, _pickerFillVertices.Length, _pickerFillIndices, 0, _numTriangles, VertexPositionColorTexture.VertexDeclaration);
                device.DrawUserIndexedPrimitives<VertexPositionColorTexture>(PrimitiveType.LineList, _pickerFrameVertices, 0, _pickerFrameVertices.Length, _pickerFrameIndices, 0, 4, VertexPositionColorTexture.VertexDeclaration);
            }
        }

        protected void setPickerColors()
        {
            int i = 0;
            var hsl = new HslColor(Color);

            for (int c = 0; c <= _numQuads; c++)
            {
                // Row hue runs from 0 at the top to 255 at the bottom, matching the mapping in
                // ProcessTouch. With 56 quads, row 28 has hue 127. Each left vertex gets
                // MinLightness and each right vertex MaxLightness, and the GPU interpolates
                // between them.
                hsl.H = (byte) (255 * c / _numQuads);                
                hsl.L = MinLightness;
                _pickerFillVertices[i].Color = hsl.ToColor();
                hsl.L = MaxLightness;
                _pickerFillVertices[i + 1].Color = hsl.ToColor();
                i += 2;
            }

            for (int c = 0; c < 4; c++)
            {
                _pickerFrameVertices[c].Color = Configuration.DefaultTextColor;
            }
        }

        protected void onChangedLayout()
        {
            // Both the swatch primitive and the picker effect are rebuilt on the next Draw. The
            // vertex and index arrays are rebuilt along with the effect.
            _primitive = null;
            if (_pickerEffect != null)
                _pickerEffect.Dispose();
            _pickerEffect = null;
        }
    }
}
