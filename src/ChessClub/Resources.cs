/*
 * Loads and holds every texture, font and sound the chess client uses, as one drawable game
 * component that adds itself to the game when constructed. The framework then calls LoadContent,
 * which fills the public fields through the shared ContentManager. Other code reads those fields
 * directly and gets piece sprites through GetPieceImage. UnloadContent clears the fields and
 * unloads the shared ContentManager, so the fields are null until the next LoadContent.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

using TaldaZa.Animation;

namespace ChessClub
{
    public class Resources : DrawableGameComponent
    {
        public TextureArray DarkMenuPieces;

        public TextureArray LightMenuPieces;

        public TextureArray VectorBoardPieces;

        public TextureArray PromoteArrows;

        public Texture2D[] BoardTextures;

        public Texture2D SquareDecoration;

        public Texture2D TouchSquare1;

        public Texture2D TouchSquare2;

        public Texture2D LastMoveSquare;

        public Texture2D AboutScreenBackground;

        public SpriteFont TitleFont;

        public SpriteFont MajorFont;

        public SpriteFont MediumFont;

        public SpriteFont MinorFont;

        public SpriteFont SmallFont;

        public SpriteFont GameTextFont;

        public SoundEffect SoundAlert;

        public SoundEffect SoundBadInput;

        public SoundEffect SoundCapture;

        public SoundEffect SoundCastle;

        public SoundEffect SoundCheck;

        public SoundEffect SoundDraw;

        public SoundEffect SoundLose;

        public SoundEffect SoundMove;

        public SoundEffect SoundStart;

        public SoundEffect SoundTap;

        public SoundEffect SoundWin;

        /// <summary>
        /// Registering with game.Components is what makes the framework call LoadContent and
        /// UnloadContent, so callers only need to construct it. Draw and update orders of 0 place
        /// it with the earliest components.
        /// </summary>
        public Resources(Game game) : base(game)
        {
            DrawOrder = 0;
            UpdateOrder = 0;
            game.Components.Add(this);
        }

        protected override void LoadContent()
        {
            // The root directory must be set before the first load, because every asset name below
            // is resolved relative to it.
            Game.Content.RootDirectory = "Content";
            var loader = new TextureStream(Game.GraphicsDevice, Game.Content, this);

            // GetPieceImage indexes VectorBoardPieces by the twelve PieceImage values (0 to 11),
            // so the 6 by 2 sheet must supply at least that many cells in the same order. The menu
            // sheets use the same layout.
            DarkMenuPieces = new TextureArray(loader, "DarkMenuPieces", 6, 2);
            LightMenuPieces = new TextureArray(loader, "LightMenuPieces", 6, 2);
            VectorBoardPieces = new TextureArray(loader, "VectorBoardPieces", 6, 2);
            // Indexed by PromoteArrowImage, whose two values match this sheet's 1 by 2 layout.
            PromoteArrows = new TextureArray(loader, "PromoteArrows", 1, 2);

            // Holds three board textures, so valid indexes run from 0 to 2.
            BoardTextures = new Texture2D[3];
            BoardTextures[0] = loader.LoadPng("BoardTexture1");
            BoardTextures[1] = loader.LoadPng("BoardTexture2");
            BoardTextures[2] = loader.LoadPng("BoardTexture3");
            SquareDecoration = loader.LoadPng("SquareDecoration");
            // The asset name is "TouchSquare", not "TouchSquare1".
            TouchSquare1 = loader.LoadPng("TouchSquare");
            TouchSquare2 = loader.LoadPng("TouchSquare2");
            LastMoveSquare = loader.LoadPng("LastMoveSquare");

            // Fonts and sounds go straight through the ContentManager. Only the textures go
            // through the TextureStream loader.
            TitleFont = Game.Content.Load<SpriteFont>("TitleFont");
            MajorFont = Game.Content.Load<SpriteFont>("MajorFont");
            MediumFont = Game.Content.Load<SpriteFont>("MediumFont");
            MinorFont = Game.Content.Load<SpriteFont>("MinorFont");
            SmallFont = Game.Content.Load<SpriteFont>("SmallFont");
            GameTextFont = Game.Content.Load<SpriteFont>("GameTextFont");

            AboutScreenBackground = loader.LoadPng("AboutScreenBackground");

            SoundAlert = Game.Content.Load<SoundEffect>("Alert");
            SoundBadInput = Game.Content.Load<SoundEffect>("BadInput");
            SoundCapture = Game.Content.Load<SoundEffect>("Capture");
            SoundCastle = Game.Content.Load<SoundEffect>("Castle");
            SoundCheck = Game.Content.Load<SoundEffect>("Check");
            SoundDraw = Game.Content.Load<SoundEffect>("Draw");
            SoundLose = Game.Content.Load<SoundEffect>("Lose");
            SoundMove = Game.Content.Load<SoundEffect>("Move");
            SoundStart = Game.Content.Load<SoundEffect>("Start");
            SoundTap = Game.Content.Load<SoundEffect>("Tap");
            SoundWin = Game.Content.Load<SoundEffect>("Win");

            base.LoadContent();
        }

        protected override void UnloadContent()
        {
            DarkMenuPieces = null;
            LightMenuPieces = null;
            VectorBoardPieces = null;
            PromoteArrows = null;
            BoardTextures = null;
            SquareDecoration = null;
            TouchSquare2 = null;
            LastMoveSquare = null;
            TitleFont = null;
            MajorFont = null;
            MediumFont = null;
            MinorFont = null;
            SmallFont = null;
            GameTextFont = null;
            AboutScreenBackground = null;
            SoundAlert = null;
            SoundBadInput = null;
            SoundCapture = null;
            SoundCastle = null;
            SoundCheck = null;
            SoundDraw = null;
            SoundLose = null;
            SoundMove = null;
            SoundStart = null;
            SoundTap = null;
            SoundWin = null;

            // Unload releases everything loaded through Game.Content, not only the assets held
            // here, because the ContentManager is shared with the whole game.
            Game.Content.Unload();
            base.UnloadContent();
        }

        /// <summary>
        /// Maps a side and a piece type to its cell in VectorBoardPieces. Any player value other
        /// than Black gets the white images. For example, Black and Knight give index 7
        /// (BlackKnight). A piece type outside the six listed cases falls through to return null.
        /// </summary>
        public TextureCell GetPieceImage(ChessPlayer player, ChessPieceType piece)
        {
            switch(player)
            {
                case ChessPlayer.Black:
                    switch(piece)
                    {
                        case ChessPieceType.Pawn: return VectorBoardPieces[(int)PieceImage.BlackPawn];
                        case ChessPieceType.Knight: return VectorBoardPieces[(int)PieceImage.BlackKnight];
                        case ChessPieceType.Bishop: return VectorBoardPieces[(int)PieceImage.BlackBishop];
                        case ChessPieceType.Rook: return VectorBoardPieces[(int)PieceImage.BlackRook];
                        case ChessPieceType.Queen: return VectorBoardPieces[(int)PieceImage.BlackQueen];
                        case ChessPieceType.King: return VectorBoardPieces[(int)PieceImage.BlackKing];
                    }
                    break;

                default:
                    switch(piece)
                    {
                        case ChessPieceType.Pawn: return VectorBoardPieces[(int)PieceImage.WhitePawn];
                        case ChessPieceType.Knight: return VectorBoardPieces[(int)PieceImage.WhiteKnight];
                        case ChessPieceType.Bishop: return VectorBoardPieces[(int)PieceImage.WhiteBishop];
                        case ChessPieceType.Rook: return VectorBoardPieces[(int)PieceImage.WhiteRook];
                        case ChessPieceType.Queen: return VectorBoardPieces[(int)PieceImage.WhiteQueen];
                        case ChessPieceType.King: return VectorBoardPieces[(int)PieceImage.WhiteKing];
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// The order is significant: each value is the cell index in the piece sheets, with white
        /// pieces at 0 to 5 and black pieces at 6 to 11, in the same piece order for both.
        /// </summary>
        public enum PieceImage
        {
            WhitePawn,

            WhiteKnight,

            WhiteBishop,

            WhiteRook,

            WhiteQueen,

            WhiteKing,

            BlackPawn,

            BlackKnight,

            BlackBishop,

            BlackRook,

            BlackQueen,

            BlackKing
        }

        /// <summary>
        /// Cell indexes into PromoteArrows: 0 is white, 1 is black.
        /// </summary>
        public enum PromoteArrowImage
        {
            WhiteArrow,

            BlackArrow
        }
    }
}
