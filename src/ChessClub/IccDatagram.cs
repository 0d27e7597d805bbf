using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ChessClub
{
    /// <summary>
    /// Parses and handles datagrams received from the ICC server.
    /// </summary>
    public class IccDatagram
    {
        public Server Server; // the currently active server (we're receiving data from it)
        public byte[] Data; // the raw datagram bytes
        public int Cursor; // the index into the data that we're currently processing

        /// <summary>
        /// Specifies what each datagram from the ICC server is for.  Down in the
        /// datagram list there is a character for every possible integer value that the
        /// datagram could have.
        /// </summary>
        public static string DatagramList;

        /// <summary>
        /// Constructs the datagram string.
        /// </summary>
        protected static string constructDatagramList(params int[] datagrams)
        {
            // Builds one character per datagram number from 0 to MAX_DATAGRAM. Each is '0' by
            // default and '1' for each listed number. With 0 and 15 listed, positions 0 and 15
            // hold '1' in a 152-character string. A number above MAX_DATAGRAM makes the indexer
            // throw; a duplicate just sets the same '1' again.
            StringBuilder b = new StringBuilder();
            for (int i = 0; i <= MAX_DATAGRAM; i++)
                b.Append("0");
            foreach (int datagram in datagrams)
                b[datagram] = '1';
            return b.ToString();
        }

        // Constants that identify the datagram being sent to us from the ICC server
        public const int DG_WHO_AM_I = 0;
        public const int DG_PLAYER_ARRIVED = 1;
        public const int DG_PLAYER_LEFT = 2;
        public const int DG_BULLET = 3;
        public const int DG_BLITZ = 4;
        public const int DG_STANDARD = 5;
        public const int DG_WILD = 6;
        public const int DG_BUGHOUSE = 7;
        public const int DG_TIMESTAMP = 8;
        public const int DG_TITLES = 9;
        public const int DG_OPEN = 10;
        public const int DG_STATE = 11;
        public const int DG_GAME_STARTED = 12;
        public const int DG_GAME_RESULT = 13;
        public const int DG_EXAMINED_GAME_IS_GONE = 14;
        public const int DG_MY_GAME_STARTED = 15;
        public const int DG_MY_GAME_RESULT = 16;
        public const int DG_MY_GAME_ENDED = 17;
        public const int DG_STARTED_OBSERVING = 18;
        public const int DG_STOP_OBSERVING = 19;
        public const int DG_PLAYERS_IN_MY_GAME = 20;
        public const int DG_OFFERS_IN_MY_GAME = 21;
        public const int DG_TAKEBACK = 22;
        public const int DG_BACKWARD = 23;
        public const int DG_SEND_MOVES = 24;
        public const int DG_MOVE_LIST = 25;
        public const int DG_KIBITZ = 26;
        public const int DG_PEOPLE_IN_MY_CHANNEL = 27;
        public const int DG_CHANNEL_TELL = 28;
        public const int DG_MATCH = 29;
        public const int DG_MATCH_REMOVED = 30;
        public const int DG_PERSONAL_TELL = 31;
        public const int DG_SHOUT = 32;
        public const int DG_MOVE_ALGEBRAIC = 33;
        public const int DG_MOVE_SMITH = 34;
        public const int DG_MOVE_TIME = 35;
        public const int DG_MOVE_CLOCK = 36;
        public const int DG_BUGHOUSE_HOLDINGS = 37;
        public const int DG_SET_CLOCK = 38;
        public const int DG_FLIP = 39;
        public const int DG_ISOLATED_BOARD = 40;
        public const int DG_REFRESH = 41;
        public const int DG_ILLEGAL_MOVE = 42;
        public const int DG_MY_RELATION_TO_GAME = 43;
        public const int DG_PARTNERSHIP = 44;
        public const int DG_SEES_SHOUTS = 45;
        public const int DG_CHANNELS_SHARED = 46;
        public const int DG_MY_VARIABLE = 47;
        public const int DG_MY_STRING_VARIABLE = 48;
        public const int DG_JBOARD = 49;
        public const int DG_SEEK = 50;
        public const int DG_SEEK_REMOVED = 51;
        public const int DG_MY_RATING = 52;
        public const int DG_SOUND = 53;
        public const int DG_PLAYER_ARRIVED_SIMPLE = 55;
        public const int DG_MSEC = 56;
        public const int DG_BUGHOUSE_PASS = 57;
        public const int DG_IP = 58;
        public const int DG_CIRCLE = 59;
        public const int DG_ARROW = 60;
        public const int DG_MORETIME = 61;
        public const int DG_PERSONAL_TELL_ECHO = 62;
        public const int DG_SUGGESTION = 63;
        public const int DG_NOTIFY_ARRIVED = 64;
        public const int DG_NOTIFY_LEFT = 65;
        public const int DG_NOTIFY_OPEN = 66;
        public const int DG_NOTIFY_STATE = 67;
        public const int DG_MY_NOTIFY_LIST = 68;
        public const int DG_LOGIN_FAILED = 69;
        public const int DG_FEN = 70;
        public const int DG_TOURNEY_MATCH = 71;
        public const int DG_GAMELIST_BEGIN = 72;
        public const int DG_GAMELIST_ITEM = 73;
        public const int DG_IDLE = 74;
        public const int DG_ACK_PING = 75;
        public const int DG_RATING_TYPE_KEY = 76;
        public const int DG_GAME_MESSAGE = 77;
        public const int DG_UNACCENTED = 78;
        public const int DG_STRINGLIST_BEGIN = 79;
        public const int DG_STRINGLIST_ITEM = 80;
        public const int DG_DUMMY_RESPONSE = 81;
        public const int DG_CHANNEL_QTELL = 82;
        public const int DG_PERSONAL_QTELL = 83;
        public const int DG_SET_BOARD = 84;
        public const int DG_MATCH_ASSESSMENT = 85;
        public const int DG_LOG_PGN = 86;
        public const int DG_NEW_MY_RATING = 87;
        public const int DG_LOSERS = 88;
        public const int DG_UNCIRCLE = 89;
        public const int DG_UNARROW = 90;
        public const int DG_WSUGGEST = 91;
        public const int DG_QUERY_UI = 92;
        public const int DG_TEMPORARY_PASSWORD = 93;
        public const int DG_MESSAGELIST_BEGIN = 94;
        public const int DG_MESSAGELIST_ITEM = 95;
        public const int DG_LIST = 96;
        public const int DG_SJI_AD = 97;
        public const int DG_RETRACT = 99;
        public const int DG_MY_GAME_CHANGE = 100;
        public const int DG_POSITION_BEGIN = 101;
        public const int DG_TOURNEY = 103;
        public const int DG_REMOVE_TOURNEY = 104;
        public const int DG_DIALOG_START = 105;
        public const int DG_DIALOG_DATA = 106;
        public const int DG_DIALOG_DEFAULT = 107;
        public const int DG_DIALOG_END = 108;
        public const int DG_DIALOG_RELEASE = 109;
        public const int DG_POSITION_BEGIN2 = 110;
        public const int DG_PAST_MOVE = 111;
        public const int DG_PGN_TAG = 112;
        public const int DG_IS_VARIATION = 113;
        public const int DG_PASSWORD = 114;
        public const int DG_WILD_KEY = 116;
        public const int DG_SWITCH_SERVERS = 120;
        public const int DG_SET2 = 124;
        public const int DG_FIVEMINUTE = 125;
        public const int DG_ONEMINUTE = 126;
        public const int DG_TRANSLATIONOKAY = 129;
        public const int DG_UID = 131;
        public const int DG_KNOWS_FISCHER_RANDOM = 132;
        public const int DG_COMMAND = 136;
        public const int DG_TOURNEY_GAME_STARTED = 137;
        public const int DG_TOURNEY_GAME_ENDED = 138;
        public const int DG_MY_TURN = 139;
        public const int DG_CORRESPONDENCE_RATING = 140;
        public const int DG_DISABLE_PREMOVE = 141;
        public const int DG_PSTAT = 142;
        public const int DG_BOARDINFO = 143;
        public const int DG_MOVE_LAG = 144;
        public const int DG_FIFTEENMINUTE = 145;
        public const int DG_PHRASELIST_UPDATE = 146;
        public const int DG_PHRASELIST_ITEM = 147;
        public const int DG_MENU_SPEAK = 148;
        public const int DG_THREEMINUTE = 149;
        public const int DG_FORTYFIVEMINUTE = 150;
        public const int DG_CHESS960 = 151;

        /// <summary>
        /// Must be at least the highest number passed to constructDatagramList, or the static
        /// constructor throws while building DatagramList.
        /// </summary>
        public const int MAX_DATAGRAM = 151;

        static IccDatagram()
        {
            // Only the datagrams listed here are marked '1'; every other position stays '0'.
            DatagramList = constructDatagramList(
                DG_WHO_AM_I,
                DG_MY_GAME_STARTED,
                DG_MY_GAME_RESULT,
                DG_STARTED_OBSERVING,
                DG_OFFERS_IN_MY_GAME,
                DG_TAKEBACK,
                DG_BACKWARD,
                DG_SEND_MOVES,
                DG_MOVE_LIST,
                DG_KIBITZ,
                DG_CHANNEL_TELL,
                DG_MATCH,
                DG_MATCH_REMOVED,
                DG_PERSONAL_TELL,
                DG_SHOUT,
                DG_MOVE_ALGEBRAIC,
                DG_MOVE_SMITH,
                DG_MOVE_CLOCK,
                DG_FLIP,
                DG_ISOLATED_BOARD,
                DG_REFRESH,
                DG_ILLEGAL_MOVE,
                DG_SOUND,
                DG_MSEC,
                DG_CIRCLE,
                DG_SET_BOARD,
                DG_UNCIRCLE,
                DG_UNARROW
            );
        }

        /// <summary>
        /// Constructor for the datagram processing object.
        /// </summary>
        /// <param name="server">The server whose bytes we're processing.  This is where the associated
        /// chess game will be posted to, after it is returned from our ProcessDatagram method.</param>
        /// <param name="data">The actual bytes (not the length byte -- that's already subtracted off)</param>
        public IccDatagram(Server server, byte[] data)
        {
            // Cursor starts at the first byte; each Pop or Skip call moves it past one field and
            // the whitespace after it.
            Server = server;
            Data = data;
            Cursor = 0;
        }

        /// <summary>
        /// Handler for DG_STARTED_OBSERVING.
        /// </summary>
        public void ProcessStartedObserving()
        {
            ProcessGameStarted(GameRelationship.WatchingLive);
        }

        /// <summary>
        /// Handler for DG_MY_GAME_STARTED.
        /// </summary>
        public void ProcessMyGameStarted()
        {
            ProcessGameStarted(GameRelationship.Editing);
        }

        /// <summary>
        /// The handler for a ICC datagram that begins a match between two players (DG_MY_GAME_STARTED
        /// and DG_STARTED_OBSERVING).
        /// </summary>
        /// <param name="relationship">The type of game this is, relative to the player client. (Editing, WatchingLive,
        /// PlayingWhite, or PlayingBlack)</param>
        public void ProcessGameStarted(GameRelationship relationship)
        {
            GamePlayer playerWhite = new GamePlayer();
            GamePlayer playerBlack = new GamePlayer();
            ChessTimeControl initialTimeControl = new ChessTimeControl();

            // Fields are read strictly in datagram order. Ignored fields are still popped so
            // Cursor lands on the next field.
            int gameID = PopInt();
            playerWhite.Identity = PopString();
            playerBlack.Identity = PopString();

            int game_type = PopInt();
            PopString(); // game_id_string

            bool rated = PopBool();
            initialTimeControl.MinutesStart = PopInt();
            initialTimeControl.SecondsIncrement = PopInt();
            PopInt(); // whiteStarts
            PopInt(); // blackStarts
            bool isPlayedGame = PopBool();
            PopString(); // eco
            playerWhite.Rating = PopInt();
            playerBlack.Rating = PopInt();
            PopInt(); // relation_to_game

            playerWhite.Titles = PopString();
            playerBlack.Titles = PopString();

            bool wild = PopBool();
            bool bughouse = PopBool();
            PopBool(); // crazyhouse
            PopInt(); // solitaire
            bool chess960 = PopBool();

            // figure out which player I am
            if (relationship != GameRelationship.WatchingLive && relationship != GameRelationship.WatchingEdit)
            {
                // Watching relationships pass through unchanged. A game that is not a played game
                // becomes Editing. In a played game, names are compared with Server.Identity
                // ignoring case; if neither matches, the relationship passed in is kept.
                if (!isPlayedGame)
                    relationship = GameRelationship.Editing;
                else if (String.Compare(playerWhite.Identity, Server.Identity, StringComparison.InvariantCultureIgnoreCase) == 0)
                    relationship = GameRelationship.PlayingWhite;
                else if (String.Compare(playerBlack.Identity, Server.Identity, StringComparison.InvariantCultureIgnoreCase) == 0)
                    relationship = GameRelationship.PlayingBlack;
            }
            // Any nonzero game_type or variant flag marks the game as wild; the crazyhouse flag is
            // read but not included.
            bool isWild = game_type != 0 || wild || bughouse || chess960;

            Server.OnEventGameStart(gameID,
                relationship, rated,
                playerWhite, playerBlack,
                initialTimeControl,
                isWild, isPlayedGame);
        }

        /// <summary>
        /// Handler for DG_FLIP.
        /// Tells us what game to flip the board of, and to what.
        /// </summary>
        public void ProcessFlip()
        {
            int gameID = PopInt();
            bool blackAtBottom = PopBool();
            Server.OnEventFlipGame(gameID, blackAtBottom ? FlipState.BlackOnBottom : FlipState.WhiteOnBottom);
        }

        /// <summary>
        /// Handler for DG_MOVE_LIST, a list of moves with accompanying clock times.
        /// </summary>
        public void ProcessMoveList()
        {
            int gameID = PopInt();
            var openingBoard = PopBoard64();
            var events = new List<ChessGameEvent>();
            var clock = new ChessClock();
            // The first move's event gets HalfmoveCountAfter 1, the second 2, and so on; the
            // placeholder event below uses 0.
            int halfMoveCount = 1; // this is the half-move count prior to each move's application to the board
            // Sides alternate strictly from White, whichever side is to move on the opening board.
            ChessPlayer playerMoving = ChessPlayer.White;
            ChessBoard currentBoard = new ChessBoard(openingBoard);
            // Every remaining field up to the end of the data is treated as one move.
            while (Cursor < Data.Length)
            {
                var e = PopSmithMove(ref clock, playerMoving);
                // A move given as '?' has a null Move, so the board stays as it was and the event
                // is flagged as a radical change.
                if (e.Move != null)
                    currentBoard.ApplyMove(e.Move, playerMoving);
                else
                    e.IsRadicalChange = true;
                // Each event gets a ChessBoard constructed from currentBoard rather than
                // currentBoard itself.
                e.BoardAfter = new ChessBoard(currentBoard);
                e.HalfmoveCountAfter = halfMoveCount;
                events.Add(e);
                
                playerMoving = Chess.OtherPlayer(playerMoving);
                ++halfMoveCount;
            }
            if (events.Count == 0)
            {
                // without this fake event, it's impossible to apply the opening board if there are no moves
                var e = new ChessGameEvent();
                // This event holds currentBoard itself, which still matches the opening board
                // because no move was applied.
                e.BoardAfter = currentBoard;
                e.HalfmoveCountAfter = 0;
                e.IsRadicalChange = true;
                events.Add(e);
            }
            Server.OnEventMoveList(gameID, openingBoard, events);
        }

        /// <summary>
        /// Handler for DG_MSEC.
        /// </summary>
        public void ProcessClockMsec()
        {
            int gameID = PopInt();
            ChessPlayer player = PopChessPlayer();
            // Multiplying by the long TicksPerMillisecond keeps the product in long: 1500 becomes
            // 15,000,000 ticks, 1.5 seconds.
            TimeSpan ts = TimeSpan.FromTicks(PopInt() * TimeSpan.TicksPerMillisecond);
            // Read and discarded so Cursor ends after the last field.
            PopInt(); // unknown extra field
            Server.OnEventClockMsec(gameID, player, ts);
        }

        /// <summary>
        /// Handler for DG_MOVE_SMITH
        /// </summary>
        public void ProcessOneMove()
        {
            int gameID = PopInt();
            ChessMove m = new ChessMove();
            string basicMoveText = PopString(); // empty if illegal move
            // The Smith string is parsed from its first character with ChessPlayer.None, so a drop
            // gets no owning player here.
            ParseSmithMove(ref m, PopString(), 0, ChessPlayer.None);
            PopInt(); // unknown extra field
            Server.OnEventMove(gameID, m, basicMoveText);
        }

        /// <summary>
        /// Handler for DG_GAME_RESULT and DG_MY_GAME_RESULT
        /// </summary>
        public void ProcessGameResult()
        {
            int gameID = PopInt();
            bool examined = PopBool();
            ChessResult result = PopResult();
            Server.OnEventGameResult(gameID, examined, result);
        }

        /// <summary>
        /// Handler for DG_TAKEBACK
        /// </summary>
        public void ProcessTakeback()
        {
            int gameID = PopInt();
            // ply is forwarded unchanged; DG_BACKWARD below raises the same event.
            int ply = PopInt();
            Server.OnEventTakeback(gameID, ply);
        }

        /// <summary>
        /// Handler for DG_BACKWARD
        /// </summary>
        public void ProcessBackwards()
        {
            int gameID = PopInt();
            int ply = PopInt();
            Server.OnEventTakeback(gameID, ply);
        }

        /// <summary>
        /// Handler for DG_KIBITZ
        /// </summary>
        public void ProcessKibitz()
        {
            int gameID = PopInt();
            string by = PopString();
            // The second field is read and discarded to keep Cursor aligned.
            PopString();
            bool isTourney = PopBool();
            string text = PopString();
            Server.OnEventGameText(gameID,
                isTourney ? Server.GameTextType.KibitzTourney : Server.GameTextType.Kibitz,
                by, text);
        }

        /// <summary>
        /// Handler for DG_PERSONAL_TELL.
        /// </summary>
        public void ProcessPersonalTell()
        {
            string by = PopString();
            PopString();
            string text = PopString();
            // Code 4 maps to a personal tell; any other value is shown as a whisper.
            int whisperCode = PopInt();
            // Tells arriving with no active game are dropped; otherwise they go to the active
            // game's ID.
            if (Server.ActiveGame != null)
                Server.OnEventGameText(Server.ActiveGame != null ? Server.ActiveGame.GameID : 0,
                    whisperCode == 4 ? Server.GameTextType.PersonalTell : Server.GameTextType.Whisper,
                    by, text);
        }

        /// <summary>
        /// Handler for DG_SHOUT.
        /// </summary>
        public void ProcessShout()
        {
            string by = PopString();
            PopString();
            // Read as an integer only to step past it.
            PopInt(); // titles
            string shout = PopString();
            // Shouts arriving with no active game are dropped.
            if (Server.ActiveGame != null)
                Server.OnEventGameText(Server.ActiveGame != null ? Server.ActiveGame.GameID : 0,
                    Server.GameTextType.Shout,
                    by, shout);
        }

        /// <summary>
        /// Handler for DG_OFFERS_IN_MY_GAME.
        /// </summary>
        public void ProcessOffers()
        {
            int gameID = PopInt();
            var offers = new ChessOffers();
            offers.WhiteOffersDraw = PopBool();
            offers.BlackOffersDraw = PopBool();
            offers.WhiteOffersAdjourn = PopBool();
            offers.BlackOffersAdjourn = PopBool();
            offers.WhiteOffersAbort = PopBool();
            offers.BlackOffersAbort = PopBool();
            // Takeback offers are counts rather than flags, so they use PopInt.
            offers.WhiteOffersTakeback = PopInt();
            offers.BlackOffersTakeback = PopInt();
            Server.OnEventGameOffers(gameID, offers);
        }

        /// <summary>
        /// DatagramParseFacility function that expects the contents to be either 1 or 0 and then
        /// some whitespace, and turns that into "true" for 1 and "false" for 0.
        /// </summary>
        public bool PopBool()
        {
            // Any nonzero value is true, not only 1.
            return PopInt() != 0;
        }

        /// <summary>
        /// DatagramParseFacility function that expects the contents to be an integer (unsigned
        /// and in decimal) and then some whitespace, and returns that integer.
        /// </summary>
        public int PopInt()
        {
            // Reads unsigned decimal digits only; "42 x" yields 42 with Cursor on 'x'. With no
            // digit at Cursor it returns 0, and a byte there that is neither digit nor whitespace
            // is not consumed.
            int i = 0;
            while (Cursor < Data.Length && Char.IsDigit((Char)Data[Cursor]))
                i = i * 10 + (Data[Cursor++] - '0');
            SkipWhitespace();
            return i;
        }

        /// <summary>
        /// DatagramParseFacility function that expects an integer (unsigned in decimal)
        /// and then some whitespace.
        /// </summary>
        public void SkipInt()
        {
            // Same digits-then-whitespace rule as PopInt, without building the value.
            while (Cursor < Data.Length && Char.IsDigit((Char)Data[Cursor]))
                Cursor++;
            SkipWhitespace();
        }

        /// <summary>
        /// DatagramParseFacility function, expecting either a nonwhitespace string
        /// of characters, or a whitespace separated {} quoted string, and then
        /// some whitespace after the string.  Returns the inside contents of the string
        /// without the {}.
        /// </summary>
        public string PopString()
        {
            StringBuilder s = new StringBuilder();
            // There are three forms. \x19{...\x19} may hold whitespace and a lone '}'. {...} may
            // hold whitespace. A bare token ends at whitespace. Each byte becomes the char with
            // the same code, 0 to 255, with no multi-byte decoding. The closing marker, or
            // whitespace after a bare token, must come before the data ends. These loops do not
            // check Data.Length and throw IndexOutOfRangeException otherwise.
            if (Data[Cursor] == '\x19' && Data[Cursor + 1] == '{')
            {
                Cursor += 2;
                while (!(Data[Cursor] == '\x19' && Data[Cursor + 1] == '}'))
                    s.Append((Char)Data[Cursor++]);
                Cursor += 2;
            }
            else if (Data[Cursor] == '{')
            {
                ++Cursor;
                while (Data[Cursor] != '}')
                    s.Append((Char)Data[Cursor++]);
                ++Cursor;
            }
            else
            {
                while (!Char.IsWhiteSpace((Char)Data[Cursor]))
                    s.Append((Char)Data[Cursor++]);
            }
            SkipWhitespace();
            return s.ToString();
        }

        /// <summary>
        /// DatagramParseFacility function, skips over a string in the same format
        /// that PopString reads, and the whitespace after it.
        /// </summary>
        public void SkipString()
        {
            // Must accept exactly the forms PopString accepts, or Cursor falls out of step with
            // the fields that follow.
            if (Data[Cursor] == '\x19' && Data[Cursor + 1] == '{')
            {
                Cursor += 2;
                while (!(Data[Cursor] == '\x19' && Data[Cursor + 1] == '}'))
                    ++Cursor;
                Cursor += 2;
            }
            else if (Data[Cursor] == '{')
            {
                ++Cursor;
                while (Data[Cursor] != '}')
                    ++Cursor;
                ++Cursor;
                while (Cursor < Data.Length && Char.IsWhiteSpace((Char)Data[Cursor]))
                    ++Cursor;
            }
            else
            {
                while (!Char.IsWhiteSpace((Char)Data[Cursor]))
                    ++Cursor;
            }
            SkipWhitespace();
        }

        /// <summary>
        /// DatagramParseFacility function, is for parsing out the initial board
        /// setup in DG_MOVE_LIST.
        /// </summary>
        public ChessBoard PopBoard64()
        {
            ChessBoard b = new ChessBoard();
            // '*' stands in for the board and yields a ChessBoard as its constructor left it.
            // Otherwise 64 characters run from rank 8 down to rank 1, files a to h within each
            // rank: the first is a8, the ninth a7, the last h1. '-' marks an empty square.
            if (Data[Cursor] == '*')
                ++Cursor;
            else
                for (int y = 7; y >= 0; --y)
                    for (int x = 0; x < 8; ++x)
                    {
                        if (Data[Cursor] == '-')
                        {
                            b.Squares[x, y].Piece = ChessPieceType.None;
                            b.Squares[x, y].Player = ChessPlayer.None;
                        }
                        else
                        {
                            b.Squares[x, y].Piece = Chess.CharToPiece((char)Data[Cursor]);
                            b.Squares[x, y].Player = Chess.CharToPlayer((char)Data[Cursor]);
                        }
                        ++Cursor;
                    }
            SkipWhitespace();
            return b;
        }

        /// <summary>
        /// DatagramParseFacility function, is for parsing out a Smith Notation move used in DG_MOVE_LIST
        /// and also in other datagrams.  See also "ParseSmithMove".
        /// </summary>
        public ChessGameEvent PopSmithMove(ref ChessClock clock, ChessPlayer playerMoving)
        {
            // The field holds the move text, the Smith move, then optionally the mover's clock in
            // whole seconds, separated by whitespace.
            string ss = PopString();
            ChessGameEvent e = new ChessGameEvent();
            e.Move = new ChessMove();

            int ich = 0;
            for (; ich < ss.Length && !char.IsWhiteSpace(ss[ich]); ich++)
            { }
            e.MoveText = ss.Substring(0, ich);

            while (ich < ss.Length && char.IsWhiteSpace(ss[ich]))
                ich++;
            // '?' in place of the Smith move means the move is unknown, so Move and MoveText are
            // both null. The field must hold more than the move text, or ss[ich] is past the end
            // and throws.
            if (ss[ich] == '?')
            {
                e.Move = null;
                e.MoveText = null;
            }
            else
                ParseSmithMove(ref e.Move, ss, ich, playerMoving);

            // skip half a move
            while (ich < ss.Length && !char.IsWhiteSpace(ss[ich]))
                ++ich;
            while (ich < ss.Length && char.IsWhiteSpace(ss[ich]))
                ++ich;

            // Without a clock value, clock and ClockAfter are left untouched.
            if (ich < ss.Length)
            {
                int seconds = 0;
                while (ich < ss.Length && char.IsDigit(ss[ich]))
                    seconds = seconds * 10 + (ss[ich++] - '0');
                // Only the moving side's time changes; clock is passed by ref, so times carry over
                // to the next move.
                if (playerMoving == ChessPlayer.White)
                    clock.TimeWhite = TimeSpan.FromTicks(seconds * TimeSpan.TicksPerSecond);
                else
                    clock.TimeBlack = TimeSpan.FromTicks(seconds * TimeSpan.TicksPerSecond);
                // ClockAfter is set only once both sides have a nonzero time. If White reports 300
                // and then Black 300, only Black's event gets ClockAfter, with 5:00 each.
                if (clock.TimeWhite != TimeSpan.Zero && clock.TimeBlack != TimeSpan.Zero)
                    e.ClockAfter = new ChessClock(clock);
            }

            return e;
        }

        /// <summary>
        /// Parses a Smith notation move (or a piece drop such as N@f3) starting at ss[ich].
        /// </summary>
        public void ParseSmithMove(ref ChessMove move, string ss, int ich, ChessPlayer playerToMove)
        {
            // A drop such as "N@f3" puts the piece on f3, with from and to the same square; four
            // characters from ich are required.
            if (ss[ich + 1] == '@') // it's a drop
            {
                move.Drop.Piece = Chess.CharToPiece(ss[ich]);
                move.Drop.Player = playerToMove;
                move.x1 = move.x2 = Chess.CharToFile(ss[ich + 2]);
                move.y1 = move.y2 = Chess.CharToRank(ss[ich + 3]);
            }
            else
            {
                // Otherwise the first four characters are from-square then to-square, as in
                // "e7e8". A promotion letter is looked for at ich+4, then at ich+5; only uppercase
                // N, B, R or Q count, so "e7e8Q" promotes to a queen.
                move.x1 = Chess.CharToFile(ss[ich]);
                move.y1 = Chess.CharToRank(ss[ich + 1]);
                move.x2 = Chess.CharToFile(ss[ich + 2]);
                move.y2 = Chess.CharToRank(ss[ich + 3]);
                // handle promotion
                if (ich + 4 < ss.Length)
                    if (ss[ich + 4] == 'N' || ss[ich + 4] == 'B' || ss[ich + 4] == 'R' || ss[ich + 4] == 'Q')
                    {
                        move.Promotion = Chess.CharToPiece(ss[ich + 4]);
                        // Returning keeps a letter at ich+5 from overriding the one already found.
                        return;
                    }
                if (ich + 5 < ss.Length)
                    if (ss[ich + 5] == 'N' || ss[ich + 5] == 'B' || ss[ich + 5] == 'R' || ss[ich + 5] == 'Q')
                        move.Promotion = Chess.CharToPiece(ss[ich + 5]);
            }
        }

        public ChessPlayer PopChessPlayer()
        {
            // 'w' or 'W' means White; any other character means Black. Only that one byte is read.
            var p = Char.ToLower((Char)Data[Cursor++]) == 'w' ? ChessPlayer.White : ChessPlayer.Black;
            SkipWhitespace();
            return p;
        }

        /// <summary>
        /// Takes a verbose ICC game result string and returns just the
        /// who-wins-or-draws component as a ChessResult.
        /// (e.g. "1-0 {tm: white momentarily ran out of time} mat")
        /// </summary>
        public ChessResult PopResult()
        {
            // The first field is used as the reason code and the second as the score. The reason
            // is matched ignoring case, the score exactly.
            string reason = PopString(), winner = PopString();
            bool whiteWins = winner == "1-0", blackWins = winner == "0-1";
            switch (reason.ToLower())
            {
                case "1-0":
                    return ChessResult.WhiteWins;
                case "0-1":
                    return ChessResult.BlackWins;
                case "res":
                    // The direction comes from the score: "res" with "1-0" means Black resigned,
                    // and with any other score White resigned.
                    return whiteWins ? ChessResult.BlackResigns : ChessResult.WhiteResigns;
                case "mat":
                    return whiteWins ? ChessResult.WhiteWins : ChessResult.BlackWins;
                case "fla":
                    return whiteWins ? ChessResult.BlackNoTime : ChessResult.WhiteNoTime;
                case "bq":
                    return ChessResult.BlackDisconnect;
                case "agr":
                    // "agr" with the score "aborted" is an abort rather than an agreed draw.
                    return winner == "aborted" ? ChessResult.Aborted : ChessResult.DrawAgree;
                case "sta":
                    return ChessResult.Stalemate;
                case "rep":
                    return ChessResult.DrawRepeat;
                case "50":
                    return ChessResult.Draw50Move;
                case "tm":
                    return ChessResult.DrawTimeMaterial;
                case "nm":
                    return ChessResult.DrawMaterial;
                case "nt":
                    return ChessResult.DrawTimeMaterial;
                case "ba":
                case "wa":
                case "sho":
                    return ChessResult.Aborted;
                case "wq":
                    return ChessResult.WhiteDisconnect;
                case "adj":
                case "?":
                    return ChessResult.Adjourned;
                default:
                    // Unknown reasons fall back to the score, and to DrawAgree when the score is
                    // neither "1-0" nor "0-1".
                    return whiteWins ? ChessResult.WhiteWins : blackWins ? ChessResult.BlackWins : ChessResult.DrawAgree;
            }
        }

        /// <summary>
        /// DatagramParseFacility function, just eats up the space/tab/newline characters.
        /// </summary>
        public void SkipWhitespace()
        {
            // Stops at the end of the data, so calling it after the last field is allowed.
            while (Cursor < Data.Length && Char.IsWhiteSpace((Char)Data[Cursor]))
                ++Cursor;
        }
    }
}
