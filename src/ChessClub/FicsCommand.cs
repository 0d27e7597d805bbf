/*
 * Turns one line of chess-server text into calls on a FicsServer. Each instance wraps a single
 * line and a read position: a caller tests the line with an Is... predicate, then calls the
 * matching Process... method, which reads tokens left to right through the Pop/Skip helpers. Each
 * helper advances Cursor and then skips trailing whitespace. Game announcements are parked in the
 * static FicsLastAnnounce so that a later board line for an unknown game can pick up ratings and
 * the rated flag. Finger rating lines are gathered into FicsServer.Ratings between StartRatings
 * and EndRatings.
 */
using System;
using System.Collections.Generic;

namespace ChessClub
{
    public class FicsCommand
    {
        /// <summary>
        /// Shared by every instance and holds only the most recent announcement, so each new "Game"
        /// or "Creating:" line overwrites it. ProcessStyle12 reads it but never clears it.
        /// </summary>
        public static FicsGameAnnounce FicsLastAnnounce = null;

        /// <summary>
        /// A "Creating:" line carries no game number, so it gets this ID instead. ProcessStyle12
        /// then applies such an announcement to whatever game the user turns out to be playing.
        /// </summary>
        protected const int NewGameUnknownID = 0;

        public FicsServer FicsServer;
        public string Text;
        /// <summary>
        /// Index of the next unread character in Text. Every Pop and Skip helper advances it, so
        /// each Process method assumes a fresh instance whose Cursor is still 0.
        /// </summary>
        public int Cursor;

        public FicsCommand(FicsServer server, string text)
        {
            this.FicsServer = server;
            this.Text = text;
            this.Cursor = 0;
        }

        public bool IsGameAnnounce()
        {
            // Seven characters are needed for "Game ", at least one digit and the colon, so
            // shorter lines are rejected before any indexing.
            if (this.Text.Length < 7)
                return false;

            if (!Misc.LineBegins(this.Text, "Game "))
                return false;

            if (!Char.IsDigit(this.Text[5]))
                return false;

            int ich = 6;
            // Walks past the remaining digits. For "Game 42: ..." the walk stops at index 7, which
            // must hold the colon.
            while (ich < this.Text.Length && Char.IsDigit(this.Text, ich))
                ich++;

            if (ich >= this.Text.Length || this.Text[ich] != ':')
                return false;

            // Offer lines also begin "Game N:", so they are excluded here and left for
            // ProcessOffer.
            if (this.IsOffer())
                return false;

            return true;
        }

        public void ProcessGameAnnounce()
        {
            FicsLastAnnounce = new FicsGameAnnounce();
            FicsLastAnnounce.WhitePlayer = new GamePlayer();
            FicsLastAnnounce.BlackPlayer = new GamePlayer();

            SkipString(); // the word "Game"
            FicsLastAnnounce.GameID = PopInt();
            // PopInt stops at the colon after the game number without consuming it, so the colon
            // is stepped over by hand before the player names are read.
            Cursor++;
            SkipWhitespace();
            FicsLastAnnounce.WhitePlayer.Identity = PopString();
            FicsLastAnnounce.WhitePlayer.Rating = PopParentheticalInt();
            FicsLastAnnounce.BlackPlayer.Identity = PopString();
            FicsLastAnnounce.BlackPlayer.Rating = PopParentheticalInt();
            // Only the exact word "rated" sets the flag, so any other word here, including an
            // empty one at end of line, gives an unrated game.
            FicsLastAnnounce.IsRated = (PopString() == "rated");
        }

        public bool IsNewGameAnnounce()
        {
            return Misc.LineBegins(this.Text, "Creating:");
        }

        public void ProcessNewGameAnnounce()
        {
            FicsLastAnnounce = new FicsGameAnnounce();
            FicsLastAnnounce.WhitePlayer = new GamePlayer();
            FicsLastAnnounce.BlackPlayer = new GamePlayer();

            SkipString(); // the word "Creating:"
            FicsLastAnnounce.WhitePlayer.Identity = PopString();
            // Ratings here go through the plus/minus-aware reader, so a placeholder rating yields
            // 0 instead of stopping the parse.
            FicsLastAnnounce.WhitePlayer.Rating = PopParentheticalPlusMinusInt();
            FicsLastAnnounce.BlackPlayer.Identity = PopString();
            FicsLastAnnounce.BlackPlayer.Rating = PopParentheticalPlusMinusInt();
            FicsLastAnnounce.IsRated = (PopString() == "rated");
            FicsLastAnnounce.GameID = NewGameUnknownID;
        }

        public bool IsStyle12()
        {
            return Misc.LineBegins(this.Text, "<12>");
        }

        public void ProcessStyle12()
        {
            // Skips the "<12>" tag. The reads that follow must stay in this exact order, because
            // each one starts where the previous one stopped.
            SkipString();

            ChessBoard board = PopBoard64();
            ChessPlayer nextToMove = PopChessPlayer();
            // PopInt accepts a leading minus sign, so a negative file value is read correctly.
            board.EnPassantFile = PopInt();
            board.WhiteCanCastleShort = PopBool();
            board.WhiteCanCastleLong = PopBool();
            board.BlackCanCastleShort = PopBool();
            board.BlackCanCastleLong = PopBool();
            SkipInt(); // zugzwang, obsolete

            int gameID = PopInt();
            string whiteName = PopString();
            string blackName = PopString();

            GameRelationship relationship = PopGameRelationship(nextToMove);

            int initialMinutes = PopInt();
            int incrementSeconds = PopInt();
            // These two integers are consumed only to keep the position aligned with the clock
            // fields that follow.
            SkipInt();
            SkipInt();
            int whiteSeconds = PopInt();
            int blackSeconds = PopInt();
            int moveNumber = PopInt();
            // The last move was made by the side that is not on move now.
            ChessMove lastMove = PopMove(Chess.OtherPlayer(nextToMove));
            SkipString(); //last move in algebraic notation, we have a better one elsewhere
            // The token after the skipped one is kept as the move text handed to OnEventMove and
            // OnEventRadicalMove.
            string lastMoveText = PopString();

            FlipState ficsFlip = PopFlipState();

            bool isRated = true;
            // Counts half-moves already played. Move number 3 with White to move gives (3-1)*2+0 =
            // 4, and with Black to move it gives 5. Move 0 with no last move is the start
            // position, 0.
            int halfmoveNumber = (moveNumber == 0 && lastMove == null)
                ? 0
                : ((moveNumber - 1) * 2) + (nextToMove == ChessPlayer.White ? 0 : 1);

            // Games being examined, examined games being observed, and isolated positions are not
            // live play.
            bool isLive = (relationship != GameRelationship.Editing && relationship != GameRelationship.Unrelated
                && relationship != GameRelationship.WatchingEdit);

            bool isIntendedOpponent = (relationship == GameRelationship.PlayingWhite || relationship == GameRelationship.PlayingBlack);
            bool isWild = false;

            ChessGame game = FicsServer.PickGame(gameID);
            if (game == null)
            {
                // game didn't already exist, need to create it
                GamePlayer whitePlayer = new GamePlayer();
                whitePlayer.Identity = whiteName;
                GamePlayer blackPlayer = new GamePlayer();
                blackPlayer.Identity = blackName;
                // The announcement is used only when its ID matches this game, or when it is a
                // "Creating:" announcement and the user is a player. Otherwise ratings stay unset
                // and isRated keeps its default of true.
                if (FicsLastAnnounce != null)
                {
                    if (FicsLastAnnounce.GameID == gameID ||
                        (FicsLastAnnounce.GameID == NewGameUnknownID && isIntendedOpponent != false))
                    {
                        isRated = FicsLastAnnounce.IsRated;
                        whitePlayer.Rating = FicsLastAnnounce.WhitePlayer.Rating;
                        blackPlayer.Rating = FicsLastAnnounce.BlackPlayer.Rating;
                    }
                }
                ChessTimeControl startingTime = new ChessTimeControl();
                startingTime.MinutesStart = initialMinutes;
                startingTime.SecondsIncrement = incrementSeconds;
                FicsServer.OnEventGameStart(gameID, relationship,
                                            isRated,
                                            whitePlayer, blackPlayer,
                                            startingTime,
                                            isWild, isLive);
                FicsServer.OnEventFlipGame(gameID, ficsFlip);

                // The game is fetched again because OnEventGameStart is expected to have created
                // it, and the code below needs the object.
                game = FicsServer.PickGame(gameID);

                // If game isn't over, we need to send a "moves" command, to know exactly which moves were made.
                FicsServer.Send("moves " + gameID + "\n");
                // The move-list request goes out first, then the cracker is told to treat the
                // upcoming lines as that game's move list.
                FicsServer.Cracker.ExpectMoveList(gameID);
            }
            else if (game.Relationship != relationship)
            {
                // game existed but relationship changed.
                if (relationship == GameRelationship.WatchingEdit)
                    return;

                // A new relationship is recorded unless the stored one is Unrelated. A switch to
                // WatchingEdit returns before any board or clock update.
                if (game.Relationship != GameRelationship.Unrelated)
                    game.Relationship = relationship;
            }

            // With no last move, nothing can be applied incrementally, so the whole board replaces
            // the game's position.
            if (game != null && lastMove == null)
            {
                FicsServer.OnEventRadicalMove(gameID, null, null, board, halfmoveNumber);
                return;
            }

            if (game != null && lastMove != null)
            {
                // An incremental move is used only when the game is exactly one half-move behind.
                // For example, a stored count of 4 with a line count of 5 gives OnEventMove, while
                // 3 and 5 (a gap or a takeback) resets the board.
                if (game.CurrentHalfmoveCount != halfmoveNumber - 1)
                    FicsServer.OnEventRadicalMove(gameID, lastMove, lastMoveText, board, halfmoveNumber);
                else
                    FicsServer.OnEventMove(gameID, lastMove, lastMoveText);

                // Clock values arrive as whole seconds. Because TimeSpan.TicksPerSecond is a long,
                // the multiplication is done in long arithmetic.
                FicsServer.OnEventClockMsec(gameID, ChessPlayer.White,
                    TimeSpan.FromTicks(whiteSeconds * TimeSpan.TicksPerSecond));
                FicsServer.OnEventClockMsec(gameID, ChessPlayer.Black,
                    TimeSpan.FromTicks(blackSeconds * TimeSpan.TicksPerSecond));
            }
        }

        public bool IsMoveHistory()
        {
            bool result = false;
            // Requiring more than five characters guarantees that indices 0 to 3 exist. Lines such
            // as "  1." or " 12." then pass when the first three characters are spaces or digits
            // and the fourth is a dot.
            if (this.Text.Length > 5)
            {
                if (this.Text[0] == ' ' || Char.IsDigit(this.Text, 0))
                {
                    if (this.Text[1] == ' ' || Char.IsDigit(this.Text, 1))
                    {
                        if (this.Text[2] == ' ' || Char.IsDigit(this.Text, 2))
                        {
                            if (this.Text[3] == '.')
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A history line holds one or two moves. The token after the first move is skipped, and a
        /// second move is read only if text remains. On a failed match it returns false at once,
        /// and any move already added stays in history.
        /// </summary>
        public bool ProcessMoveHistory(List<ChessGameEvent> history)
        {
            SkipWhitespace();
            SkipString(); // index number like "10."

            if (!ProcessMoveHistory(history, PopString()))
                return false;

            SkipString(); // index number, "11."

            if (Cursor < Text.Length)
                if (!ProcessMoveHistory(history, PopString()))
                    return false;

            return true;
        }

        /// <summary>
        /// Replays moveText onto the last recorded board, or a new board when history is empty. The
        /// side to move comes from the parity of history.Count, so the list must start at the
        /// initial position. The first legal move whose Matches returns true is applied to a copy,
        /// so earlier events keep their own BoardAfter.
        /// </summary>
        public bool ProcessMoveHistory(List<ChessGameEvent> history, string moveText)
        {
            ChessBoard boardAfter = history.Count == 0 ? new ChessBoard() : history[history.Count - 1].BoardAfter;
            ChessPlayer moving = (history.Count % 2 == 0 ? ChessPlayer.White : ChessPlayer.Black);
            ChessRules crules = new ChessRules(boardAfter, moving, TestForCheck.Yes);
            ChessGameEvent ev;

            foreach (ChessMove move in crules.LegalMoves)
            {
                if (move.Matches(moveText, boardAfter))
                {
                    ev = new ChessGameEvent();
                    ev.BoardAfter = new ChessBoard(boardAfter);
                    ev.BoardAfter.ApplyMove(move, moving);
                    ev.Move = move;
                    ev.MoveText = moveText;
                    ev.HalfmoveCountAfter = history.Count + 1;
                    history.Add(ev);
                    return true;
                }
            }
            return false; // move could not be applied
        }

        public void ProcessGameEnd()
        {
            // Skips the "{Game" token, then reads the game ID and skips four tokens to land at the
            // start of the end reason.
            SkipString(); // {Game

            int gameID = PopInt();
            SkipString(); // the white player name, and open paren
            SkipString(); // the rating, close paren, and open bracket
            SkipString(); // the appropriate game type name, e.g. "blitz"
            SkipString(); // the "game", close bracket, and open space
            // The reason runs up to the closing brace, and the result token such as "1-0" follows
            // it.
            string reason = PopStringUntil('}'); // the description of how the game ended
            string resultWord = PopString(); // result

            bool whiteWon = (resultWord == "1-0");
            bool blackWon = (resultWord == "0-1");
            // The default result comes from the score alone: "1-0" gives WhiteWins, "0-1" gives
            // BlackWins, and any other word gives DrawAgree. A reason listed below overrides it,
            // and an unlisted reason keeps the default.
            ChessResult result = whiteWon ? ChessResult.WhiteWins :
                (blackWon ? ChessResult.BlackWins : ChessResult.DrawAgree);

            if (reason == "checkmated")
                result = (whiteWon ? ChessResult.WhiteWins : ChessResult.BlackWins);
            else if (reason == "forfeits on time")
                result = (whiteWon ? ChessResult.BlackNoTime : ChessResult.WhiteNoTime);
            else if (reason == "resigns")
                result = (whiteWon ? ChessResult.BlackResigns : ChessResult.WhiteResigns);
            else if (Misc.LineBegins(reason, "ran out of time and"))
                result = ChessResult.DrawTimeMaterial;
            else if (reason == "drawn by repetition")
                result = ChessResult.DrawRepeat;
            else if (reason == "forfeits by disconnection")
                result = (whiteWon ? ChessResult.BlackDisconnect : ChessResult.WhiteDisconnect);
            else if (reason == "player has mating material")
                result = ChessResult.DrawMaterial;
            else if (reason == "drawn by mutual agreement")
                result = ChessResult.DrawAgree;
            else if (Misc.LineBegins(reason, "aborted"))
                result = ChessResult.Aborted;
            else if (Misc.LineContains(reason, "adjourned"))
                result = ChessResult.Adjourned;
            else if (reason == "drawn by stalemate")
                result = ChessResult.Stalemate;

            FicsServer.OnEventGameResult(gameID, false, result);
        }

        public bool IsKibitz()
        {
            // Finds the first ']'. The line is a kibitz or whisper only when the text at that
            // position continues with one of the two phrases.
            int ich = 0;
            while (ich < Text.Length && Text[ich] != ']')
                ich++;

            return Misc.NextWordIs(Text, ich, "] kibitzes:") || Misc.NextWordIs(Text, ich, "] whispers:");
        }

        public void ProcessKibitz()
        {
            string name;
            int gameID;
            Server.GameTextType textType;
            string wordType;
            string text;

            // The name is everything before the first '('. PopStringUntil keeps any spaces that
            // come before the stop character.
            name= PopStringUntil('(');

            // Discards the text up to and including '[', so the game number can be read next.
            PopStringUntil('[');
            gameID = PopInt();
            // PopInt stops at ']' without consuming it, so the bracket is stepped over here.
            Cursor++;
            SkipWhitespace();
            wordType = PopString();
            // Any word other than "kibitzes:" is treated as a whisper.
            if (wordType == "kibitzes:")
                textType = Server.GameTextType.Kibitz;
            else
                textType = Server.GameTextType.Whisper;
            // The rest of the line after the verb is the message, taken as it stands.
            text = Text.Substring(Cursor);
            FicsServer.OnEventGameText(gameID, textType, name, text);
        }

        public bool IsTell()
        {
            int ich = 0;
            while (ich < Text.Length && Text[ich] != ' ')
                ich++;

            // The first word must be followed directly by one of the two phrases, for example
            // "alice says:".
            return Misc.NextWordIs(Text, ich, " says:") ||
                Misc.NextWordIs(Text, ich, " tells you:");
        }

        public void ProcessTell()
        {
            string title;
            string name;
            int gameID;
            string text;

            // The title is everything before the first colon. For "alice(C) tells you: hi" the
            // name becomes "alice" and the text becomes "hi".
            title = PopStringUntil(':');
            if (title.Contains("("))
                name = title.Substring(0, title.IndexOf('('));
            else
                name = title;
            text = Text.Substring(Cursor);
            // Tells carry no game number, so they go to the active game, or to 0 when there is
            // none.
            gameID = (this.FicsServer.ActiveGame != null) ? this.FicsServer.ActiveGame.GameID : 0;
            FicsServer.OnEventGameText(gameID, Server.GameTextType.PersonalTell, name, text);
        }

        public bool IsOffer()
        {
            bool result = false;

            // Offers announced about a game begin "Game " and are recognised by their phrase.
            // Offers addressed to the user are recognised by phrase alone, wherever they appear in
            // the line.
            if (Misc.LineBegins(this.Text, "Game "))
            {
                if (Misc.LineContains(this.Text, "offers a draw.") ||
                        Misc.LineContains(this.Text, "requests to abort the game.") ||
                        Misc.LineContains(this.Text, "requests to take back"))
                {
                    result = true;
                }
            }
            if (Misc.LineContains(this.Text, "offers you a draw") ||
                Misc.LineContains(this.Text, "would like to abort the game") ||
                Misc.LineContains(this.Text, "would like to adjourn the game") ||
                Misc.LineContains(this.Text, "would like to take back"))
            {
                result = true;
            }
            return result;
        }

        public void ProcessOffer()
        {
            ChessOffers offers = new ChessOffers();
            string tag = PopString();
            // This default game ID is used for offers addressed to the user. The "Game" branch
            // replaces it with the number from the line.
            int gameID = (this.FicsServer.ActiveGame != null) ? this.FicsServer.ActiveGame.GameID : 0;
            ChessGame game;

            if (tag == "Game")
            {
                gameID = PopInt();

                // PopInt leaves the cursor on the colon after the game number, so the colon is
                // stepped over here.
                if (Text[Cursor] == ':')
                    Cursor++;

                SkipWhitespace();
                game = this.FicsServer.PickGame(gameID);
                if (game != null)
                {
                    string player = PopString();
                    // Any name that is not the black player's is treated as White.
                    ChessPlayer playerType = (player == game.BlackPlayer.Identity) ?
                        ChessPlayer.Black : ChessPlayer.White;

                    // The rest of the line must match exactly, including the final period.
                    if (Text.Substring(Cursor) == "offers a draw.")
                    {
                        if (playerType == ChessPlayer.Black)
                            offers.BlackOffersDraw = true;
                        else
                            offers.WhiteOffersDraw = true;
                    }
                    else if (PopString() == "requests" && PopString() == "to")
                    {
                        string operation = PopString();
                        if (operation == "abort")
                        {
                            if (playerType == ChessPlayer.Black)
                                offers.BlackOffersAbort = true;
                            else
                                offers.WhiteOffersAbort = true;
                        }
                        else if (operation == "adjourn")
                        {
                            if (playerType == ChessPlayer.Black)
                                offers.BlackOffersAdjourn = true;
                            else
                                offers.WhiteOffersAdjourn = true;
                        }
                        else if (operation == "take" && PopString() == "back")
                        {
                            // The number that follows "take back" is the number of half-moves
                            // requested.
                            if (playerType == ChessPlayer.Black)
                                offers.BlackOffersTakeback = PopInt();
                            else
                                offers.WhiteOffersTakeback = PopInt();
                        }
                    }
                }
            }
            else if (this.FicsServer.ActiveGame != null)
            {
                //tag is a username
                ChessPlayer playerType = (tag == this.FicsServer.ActiveGame.BlackPlayer.Identity) ?
                    ChessPlayer.Black : ChessPlayer.White;
                // Only offers from the user's opponent are recorded. When the user plays White,
                // only a name matching Black counts, and the reverse when the user plays Black.
                if ((this.FicsServer.ActiveGame.Relationship == GameRelationship.PlayingWhite &&
                        playerType == ChessPlayer.Black) ||
                    (this.FicsServer.ActiveGame.Relationship == GameRelationship.PlayingBlack &&
                        playerType == ChessPlayer.White))
                {
                    if (Text.Substring(Cursor) == "offers you a draw.")
                    {
                        if (playerType == ChessPlayer.Black)
                            offers.BlackOffersDraw = true;
                        else
                            offers.WhiteOffersDraw = true;
                    }
                    else if (Misc.NextWordIs(Text, Cursor, "would like to take back "))
                    {
                        // Moves past the phrase so that PopInt lands on the requested count.
                        Cursor += "would like to take back ".Length;
                        if (playerType == ChessPlayer.Black)
                            offers.BlackOffersTakeback = PopInt();
                        else
                            offers.WhiteOffersTakeback = PopInt();
                    }
                    else if (Misc.NextWordIs(Text, Cursor, "would like to abort the game"))
                    {
                        if (playerType == ChessPlayer.Black)
                            offers.BlackOffersAbort = true;
                        else
                            offers.WhiteOffersAbort = true;
                    }
                    else if (Misc.NextWordIs(Text, Cursor, "would like to adjourn the game"))
                    {
                        if (playerType == ChessPlayer.Black)
                            offers.BlackOffersAdjourn = true;
                        else
                            offers.WhiteOffersAdjourn = true;
                    }
                }
            }
            // A line that matched no known phrase, or an unknown game, leaves offers empty and
            // raises no event.
            if (!offers.IsEmpty)
                FicsServer.OnEventGameOffers(gameID, offers);
        }

        public bool IsFingerStart()
        {
            // The rating table header marks the start of finger rating output.
            return this.Text.Contains("rating     RD      win    loss    draw   total   best");
        }

        public void StartRatings()
        {
            // Replaces the list instead of clearing it, so each finger output starts from scratch.
            this.FicsServer.Ratings = new List<ServerRating>();
        }

        public bool IsFingerData()
        {
            return Misc.LineBegins(this.Text, "Blitz ") || Misc.LineBegins(this.Text, "Bughouse ") ||
                Misc.LineBegins(this.Text, "Lightning ") || Misc.LineBegins(this.Text, "Losers ") ||
                Misc.LineBegins(this.Text, "Standard ") || Misc.LineBegins(this.Text, "Suicide ") ||
                Misc.LineBegins(this.Text, "Wild ") || Misc.LineBegins(this.Text, "Atomic ") ||
                Misc.LineBegins(this.Text, "Crazyhouse ");
        }

        /// <summary>
        /// Reads one table row in column order: category, rating, deviation, wins, losses, draws,
        /// total, best rating and best date.
        /// </summary>
        public void AppendRating()
        {
            ServerRating rating = new ServerRating();
            rating.Category = PopString();
            rating.CurrentRating = PopInt();
            SkipString(); //rating deviation
            rating.GamesWon = PopInt();
            rating.GamesLost = PopInt();
            rating.GamesDrawn = PopInt();
            SkipInt(); // total games
            rating.BestRating = PopInt();
            rating.BestDate = PopString();

            // Categories with a current rating of 0 are dropped.
            if (rating.CurrentRating != 0)
            {
                // Blitz, Lightning and Standard are each inserted at the front, so among
                // themselves they end up in reverse order of arrival, ahead of all other
                // categories.
                if (rating.Category == "Blitz" || rating.Category == "Lightning" || rating.Category == "Standard")
                    FicsServer.Ratings.Insert(0, rating); //these go on top
                else
                    FicsServer.Ratings.Add(rating);
            }
        }

        public void EndRatings()
        {
            FicsServer.OnEventRatingsAvailable();
        }

        public bool PopBool()
        {
            // Any nonzero integer is true, and a missing number reads as 0, which is false.
            return PopInt() != 0;
        }

        /// <summary>
        /// Reads an optional '-' followed by digits. With no digits the result is 0 and the cursor
        /// stays put, apart from a consumed '-'. For example, "-1 5" returns -1 and leaves the
        /// cursor on '5'.
        /// </summary>
        public int PopInt()
        {
            int result = 0;
            bool negative = false;
            if (Cursor < Text.Length && Text[Cursor] == '-')
            {
                negative = true;
                Cursor++;
            }
            while (Cursor < Text.Length && Char.IsDigit(Text[Cursor]))
            {
                result = result * 10 + Text[Cursor++] - '0';
            }
            SkipWhitespace();
            return negative ? -result : result;
        }

        /// <summary>
        /// The parentheses are optional, so "(1500)" and "1500" both give 1500.
        /// </summary>
        public int PopParentheticalInt()
        {
            if (Cursor < Text.Length && Text[Cursor] == '(')
                Cursor++;

            int result = PopInt();

            if (Cursor < Text.Length && Text[Cursor] == ')')
            {
                Cursor++;
                SkipWhitespace();
            }

            return result;
        }

        /// <summary>
        /// A rating of "(+-)" or "(-+)" gives 0 once the sign characters are skipped, while
        /// "(1500)" gives 1500.
        /// </summary>
        public int PopParentheticalPlusMinusInt()
        {
            if (Cursor < Text.Length && Text[Cursor] == '(')
                Cursor++;

            int result = 0;

            // Iccs returns 0 if rating is (+-) or (-+), so just skip it
            if (Cursor < Text.Length && ((Text[Cursor]) == '-' || (Text[Cursor] == '+')))
            {
                while (Cursor < Text.Length && (Text[Cursor] == '-' || Text[Cursor] == '+'))
                    Cursor++;
            }
            else
            {
                result = PopInt();
            }

            if (Cursor < Text.Length && Text[Cursor] == ')')
            {
                Cursor++;
                SkipWhitespace();
            }

            return result;
        }

        public void SkipInt()
        {
            // Consumes digits only, with no sign handling, then skips whitespace.
            while (Cursor < Text.Length && Char.IsDigit(Text[Cursor]))
                Cursor++;
            SkipWhitespace();
        }

        /// <summary>
        /// Reads the run of non-whitespace characters. At end of text it returns an empty string.
        /// </summary>
        public string PopString()
        {
            int ichStart = Cursor;
            while (Cursor < Text.Length && !Char.IsWhiteSpace(Text[Cursor]))
                Cursor++;
            int ichEnd = Cursor;
            SkipWhitespace();
            return Text.Substring(ichStart, ichEnd - ichStart);
        }

        /// <summary>
        /// Returns the text before chStop and consumes the stop character itself. If chStop is
        /// absent, it returns the rest of the line. Spaces just before the stop are kept, so "bob
        /// (C)" stopped at '(' yields "bob ".
        /// </summary>
        public string PopStringUntil(char chStop)
        {
            int ichStart = Cursor;
            while (Cursor < Text.Length && Text[Cursor] != chStop)
                Cursor++;
            int ichEnd = Cursor;
            if (Cursor < Text.Length && Text[Cursor] == chStop)
                Cursor++;
            SkipWhitespace();
            return Text.Substring(ichStart, ichEnd - ichStart);
        }

        public void SkipString()
        {
            this.PopString();
            this.SkipWhitespace();
        }

        /// <summary>
        /// A single '*' means no board, and a new default ChessBoard is returned.
        /// </summary>
        public ChessBoard PopBoard64()
        {
            ChessBoard board = new ChessBoard();
            if (Text[Cursor] == '*')
            {
                Cursor++;
            }
            else
            {
                // Ranks are read from the top rank (y = 7) down. Each rank is eight characters
                // from file 0 to 7, followed by one separator character that is skipped after the
                // inner loop.
                for (int y = 7; y >= 0; y--)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        // A space or a '-' marks an empty square. Any other character is decoded
                        // into both a piece and its owner.
                        if (Text[Cursor] == ' ' || Text[Cursor] == '-')
                        {
                            board.Squares[x, y].Piece = ChessPieceType.None;
                            board.Squares[x, y].Player = ChessPlayer.None;
                        }
                        else
                        {
                            board.Squares[x, y].Piece = Chess.CharToPiece(Text[Cursor]);
                            board.Squares[x, y].Player = Chess.CharToPlayer(Text[Cursor]);
                        }
                        Cursor++;
                    }
                    Cursor++;
                }
            }
            SkipWhitespace();
            return board;
        }

        public ChessPlayer PopChessPlayer()
        {
            // 'w' or 'W' means White, and any other character means Black.
            ChessPlayer result = (char.ToLower(Text[Cursor++]) == 'w') ? ChessPlayer.White : ChessPlayer.Black;
            SkipWhitespace();
            return result;
        }

        public GameRelationship PopGameRelationship(ChessPlayer nextToMove)
        {
            switch (PopInt())
            {
                case -3: // isolated position
                    return GameRelationship.Unrelated;

                case -2: // I am observing game being examined
                    return GameRelationship.WatchingEdit;

                // Codes -1 and 1 are relative to the side on move. With -1 and White on move, the
                // user is playing White, and with 1 and White on move, the user is playing Black.
                case -1: // I am playing and it is my move
                    return (nextToMove == ChessPlayer.White) ?
                        GameRelationship.PlayingWhite :
                        GameRelationship.PlayingBlack;

                case 0: //I am observing a game being played
                    return GameRelationship.WatchingLive;

                case 1: //I am playing and it is my opponent's move
                    return (nextToMove == ChessPlayer.White) ?
                        GameRelationship.PlayingBlack :
                        GameRelationship.PlayingWhite;

                case 2: //I am the examiner of this game
                    return GameRelationship.Editing;

                // Codes outside -3 to 2 are treated as an unrelated position.
                default:
                    return GameRelationship.Unrelated;
            }
        }

        public ChessMove PopMove(ChessPlayer playerMoving)
        {
            // "none" means no move has been made yet, so null is returned. ProcessStyle12 relies
            // on that null to choose a full board reset.
            if (Misc.NextWordIs(Text, Cursor, "none"))
            {
                SkipString();
                return null;
            }
            ChessMove move = new ChessMove();
            ChessPieceType pieceType = ChessPieceType.None;
            ChessPlayer pieceColor = ChessPlayer.None;

            // A piece letter followed by '/' is a drop prefix. Uppercase is White, and the letter
            // is consumed together with the slash.
            if (Text[Cursor + 1] == '/') // drop
            {
                pieceType = Chess.CharToPiece(Text[Cursor]);
                pieceColor = Char.IsUpper(Text[Cursor]) ? ChessPlayer.White : ChessPlayer.Black;
                Cursor += 2;
            }
            // After "@@-", the origin and destination are the same square, and the dropped piece
            // comes from the prefix.
            if (Text[Cursor] == '@' && Text[Cursor + 1] == '@' && Text[Cursor + 2] == '-')
            {
                Cursor += 3;
                move.x1 = move.x2 = Chess.CharToFile(Text[Cursor++]);
                move.y1 = move.y2 = Chess.CharToRank(Text[Cursor++]);
                move.Drop.Piece = pieceType;
                move.Drop.Player = pieceColor;
            }
            else if (Text[Cursor] == 'o' && Text.Length >= 5 && Text.Substring(Cursor, 5) == "o-o-o")
            {
                Cursor += 5;
                // The king moves from file 4 to 2 on queenside and from 4 to 6 on kingside, on
                // rank 0 for White and rank 7 for Black.
                move.x1 = 4;
                move.x2 = 2;
                move.y1 = (playerMoving == ChessPlayer.White ? 0 : 7);
                move.y2 = move.y1;
            }
            else if (Text[Cursor] == 'o' && Text.Length >= 3 && Text.Substring(Cursor, 3) == "o-o")
            {
                Cursor += 3;
                move.x1 = 4;
                move.x2 = 6;
                move.y1 = (playerMoving == ChessPlayer.White ? 0 : 7);
                move.y2 = move.y1;
            }
            else
            {
                // Coordinate form is origin square, an optional '-' or 'x', then destination
                // square, and an optional "=" plus piece for a promotion.
                move.x1 = Chess.CharToFile(Text[Cursor++]);
                move.y1 = Chess.CharToRank(Text[Cursor++]);
                if (Text[Cursor] == '-' || Text[Cursor] == 'x') // '-' can signal promotion
                    Cursor++;
                move.x2 = Chess.CharToFile(Text[Cursor++]);
                move.y2 = Chess.CharToRank(Text[Cursor++]);
                if (Cursor < Text.Length && Text[Cursor] == '=')  // a promotion
                {
                    Cursor++;
                    move.Promotion = Chess.CharToPiece(Text[Cursor++]);
                }
            }
            SkipWhitespace();
            
            return move;
        }

        public FlipState PopFlipState()
        {
            // Only the value 1 puts Black on the bottom. Any other value, including a missing one,
            // keeps White on the bottom.
            if (PopInt() == 1)
                return FlipState.BlackOnBottom;
            return FlipState.WhiteOnBottom;
        }

        public void SkipWhitespace()
        {
            // Every Pop helper ends here, so the cursor always rests on a non-whitespace character
            // or at the end of the text.
            while (Cursor < Text.Length && Char.IsWhiteSpace(Text[Cursor]))
                Cursor++;
        }
    }
}
