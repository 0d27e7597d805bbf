using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
    /// <summary>
    /// TextureArray represents an array of TextureCell objects meant
    /// to be stored in a texture file.
    /// </summary>
    public class TextureArray
    {
        /// <summary>
        /// Width of each TextureCell in the array.
        /// </summary>
        public int CellWidth;

        /// <summary>
        /// Height of each TextureCell in the array.
        /// </summary>
        public int CellHeight;

        /// <summary>
        /// Number of TextureCell squares in the 
        /// X direction.
        /// </summary>
        public int CountWide;

        /// <summary>
        /// Number of TextureCell squares in the 
        /// Y direction.
        /// </summary>
        public int CountHigh;

        // Private state
        protected LoadableTexture _loadable;
        /// <summary>
        /// _cells stays null until Init runs. The LoadableTexture constructor defers loading until
        /// the first indexer access.
        /// </summary>
        protected TextureCell[] _cells;

        /// <summary>
        /// Accessor for the n-th TextureCell. This reference is write-protected.
        /// </summary>
        public TextureCell this[int value]
        { get { return LoadCell(value); } }

        /// <summary>
        /// Define a TextureArray and load a png file from a file.
        /// </summary>
        /// <param name="textureStream"></param>
        /// <param name="name"></param>
        /// <param name="countWide"></param>
        /// <param name="countHigh"></param>
        public TextureArray(TextureStream textureStream, string name, int countWide, int countHigh)
        {
            CountWide = countWide;
            CountHigh = countHigh;
            // The stream and content constructors build the cells immediately, so LoadCell never
            // reads their null _loadable.
            Init(textureStream.LoadPng(name));
        }

        /// <summary>
        /// Define a TextureArray and load a png file loaded from a content directory
        /// of MSBuild.
        /// </summary>
        /// <param name="content"></param>
        /// <param name="name"></param>
        /// <param name="countWide"></param>
        /// <param name="countHigh"></param>
        public TextureArray(ContentManager content, string name, int countWide, int countHigh)
        {
            CountWide = countWide;
            CountHigh = countHigh;
            Init(content.Load<Texture2D>(name));
        }

        /// <summary>
        /// Define a TextureArray from a already loaded png texture.
        /// </summary>
        /// <param name="texture"></param>
        /// <param name="countWide"></param>
        /// <param name="countHigh"></param>
        public TextureArray(LoadableTexture texture, int countWide, int countHigh)
        {
            // Texture loading is deferred, so CellWidth and CellHeight stay 0 until the first cell
            // is read.
            CountWide = countWide;
            CountHigh = countHigh;
            _loadable = texture;
        }

        // Load and accelerate the cell.
        protected TextureCell LoadCell (int value)
        {
            // Lazy initialization on first access. Later calls reuse the cells built here.
            if (_cells == null) Init(_loadable.Texture);
            return _cells[value];
        }

        // Load the texture and prepare storage for cells.
        protected void Init(Texture2D texture)
        {
            // Cells are stored row by row. Cell (ix, iy) sits at iy * CountWide + ix, so in a
            // 4-wide grid, column 1 of row 2 is index 9.
            _cells = new TextureCell[CountWide * CountHigh];
            // Integer division: a 130-pixel-wide texture split 4 across gives 32-pixel cells, and
            // the last 2 pixel columns are never used. A count of zero throws
            // DivideByZeroException.
            CellWidth = texture.Width / CountWide;
            CellHeight = texture.Height / CountHigh;
            for (int iy = 0; iy < CountHigh; iy++)
            {
                for (int ix = 0; ix < CountWide; ix++)
                {
                    _cells[iy * CountWide + ix] =
                        new TextureCell(
                            texture,
                            new Rectangle(
                                CellWidth * ix,
                                CellHeight * iy,
                                CellWidth,
                                CellHeight
                                )
                            );
                }
            }
        }

    }

    /// <summary>
    /// TextureArray whose cells are indexed by an enumeration type.
    /// </summary>
    public class TextureArray<T> : TextureArray
        where T : struct
    {
        /// <summary>
        /// Define a TextureArray and load a png file from a file.
        /// </summary>
        /// <param name="textureStream"></param>
        /// <param name="name"></param>
        /// <param name="countWide"></param>
        /// <param name="countHigh"></param>
        public TextureArray(TextureStream textureStream, string name, int countWide, int countHigh)
            : base(textureStream, name, countWide, countHigh) { }

        /// <summary>
        /// Define a TextureArray and load a png file loaded from a content directory
        /// of MSBuild.
        /// </summary>
        /// <param name="content"></param>
        /// <param name="name"></param>
        /// <param name="countWide"></param>
        /// <param name="countHigh"></param>
        public TextureArray(ContentManager content, string name, int countWide, int countHigh)
            : base(content, name, countWide, countHigh) { }

        /// <summary>
        /// Define a TextureArray from a already loaded png texture.
        /// </summary>
        /// <param name="texture"></param>
        /// <param name="countWide"></param>
        /// <param name="countHigh"></param>
        public TextureArray(LoadableTexture texture, int countWide, int countHigh)
            : base(texture, countWide, countHigh) { }

        /// <summary>
        /// Accessor for the TextureCell at an enum index. This reference is write-protected.
        /// </summary>
        public TextureCell this[T cellIndex]
        { get { return base[System.Convert.ToInt32(cellIndex)]; } }
    }

}
