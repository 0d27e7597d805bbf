using System;
using System.Collections.Generic;
using System.Text;

namespace ChessClub
{
	/// <summary>
	/// This class interprets ICC's protocol, splitting the data received from the
	/// server into commands, datagrams and plaintext lines.
	/// </summary>
	public class IccCracker
	{
		/// <summary>
		/// The game server which owns this plaintext cracker.
		/// </summary>
		public IccServer IccServer;

		/// <summary>
		/// The timestamp object handles the handling of timestamps.
		/// </summary>
		public IccTimestamp Timestamp;

		/// <summary>
		/// A Q contains all of the plaintext messages the client has received.
		/// </summary>
		public Queue<String> Received = new Queue<String>();

		/// <summary>
		/// This is the character used in the 'Command' protocol to tag datagrams.
		/// </summary>
		protected const Byte COMMAND_DATAGRAM = 25;

		/// <summary>
		/// This is the character used in the 'Command' protocol.
		/// </summary>
		protected const Byte COMMAND_ACK_PING = 154;

		/// <summary>
		/// This is the character used in the 'Command' protocol.
		/// </summary>
		protected const Byte COMMAND_ACK_BOARD = 155;

		/// <summary>
		/// This is the character used in the 'Command' protocol.  One of the command
		/// sequences is the ping, where the client needs to reply to the server with
		/// a pong.
		/// </summary>
		protected const Byte COMMAND_PING = 156;

		/// <summary>
		/// This is the character used in the 'Command' protocol.
		/// </summary>
		protected const Byte COMMAND_END_OF_BOARD = 157;

		/// <summary>
		/// This is the character used in the 'Command' protocol.
		/// </summary>
		protected const Byte COMMAND_BOARD_FOLLOWS = 158;

		/// <summary>
		/// Not all of the text from the server comes to us in clean, predictable
		/// packets, so we have to deal with partial or complete command sequences.
		/// </summary>
		protected Byte[] _datagram;

		/// <summary>
		/// Not all of the text from the server comes to us in clean, predictable
		/// packets, so we have to deal with partial or complete command sequences.
		/// </summary>
		protected Byte[] _command;

		/// <summary>
		/// A command character that ended the last packet; its second character ('(' or ')' of a
		/// datagram) comes with the next packet.
		/// </summary>
		protected Byte[] _split;

		/// <summary>
		/// The text of a plaintext line whose end has not arrived yet.
		/// </summary>
		protected String _partial = "";

		/// <summary>
		/// We use this string as delimiters for plaintext messages.  Note that
		/// some odd plaintext messages contain \0 and maybe \r\n\0 so we *don't*
		/// want to include \0 in these delimiters.
		/// </summary>
		protected Char[] CRLF = new Char[] { '\r', '\n' };

		/// <summary>
		/// We use this object to help us convert byte buffers into strings.
		/// </summary>
		protected UTF8Encoding _encoding = new UTF8Encoding();

		/// <summary>
		/// All of the ICC command characters.
		/// </summary>
		protected Byte[] ALL_COMMANDS = new Byte[] { COMMAND_DATAGRAM, COMMAND_PING, COMMAND_END_OF_BOARD, COMMAND_BOARD_FOLLOWS };

		/// <summary>
		/// We have a constructor which just initializes a few variables
		/// that we want to keep around.
		/// </summary>
		/// <param name="server">the game server this cracker belongs to</param>
		/// <param name="timestamp">the timestamp object this cracker should use</param>
		public IccCracker(IccServer server, IccTimestamp timestamp)
		{
			this.IccServer = server;
			this.Timestamp = timestamp;
		}

		/// <summary>
		/// This function is used to reset our state, e.g. if we have
		/// reconnected to the server and we want to start over.
		/// </summary>
		public void Clear()
		{
			this.Received.Clear();
			_datagram = null;
			_command = null;
			_split = null;
			_partial = "";
			IsReadingFinger = false;
		}

		/// <summary>
		/// True from StartFinger until a line arrives that is not a rating row, or until a datagram
		/// arrives. While it is false, PullFinger ignores its text.
		/// </summary>
		public bool IsReadingFinger;

		/// <summary>
		/// Replaces the server's rating list with an empty one, which PullFinger then fills row by
		/// row.
		/// </summary>
		public void StartFinger()
		{
			IsReadingFinger = true;
			IccServer.Ratings = new List<ServerRating>();
		}

		/// <summary>
		/// Each line that starts with a rating category is parsed as one row. The first line that
		/// does not ends the read and raises the ratings event.
		/// </summary>
		public void PullFinger(string text)
		{
			if (IsReadingFinger)
			{
				if (Misc.LineBegins(text, "Wild ") ||
					Misc.LineBegins(text, "Loser's ") ||
					Misc.LineBegins(text, "Bughouse ") ||
					Misc.LineBegins(text, "Crazyhouse ") ||
					Misc.LineBegins(text, "Bullet ") ||
					Misc.LineBegins(text, "Blitz ") ||
					Misc.LineBegins(text, "Standard ") ||
					Misc.LineBegins(text, "5-minute ") ||
					Misc.LineBegins(text, "1-minute ") ||
					Misc.LineBegins(text, "15-minute ") ||
					Misc.LineBegins(text, "3-minute ") ||
					Misc.LineBegins(text, "45-minute ") ||
					Misc.LineBegins(text, "Chess960 "))
				{
					ServerRating rating = new ServerRating();

					// Fields are popped in column order: category, current rating, an optional
					// bracketed marker, won, lost, drawn, a skipped column, then the best rating
					// and the text after it.
					rating.Category = Misc.PopString(ref text);
					rating.CurrentRating = Misc.PopInt(ref text);
					if (text[0] == '[')
					{
						Misc.PopString(ref text);
					} // skip [UNR]
					rating.GamesWon = Misc.PopInt(ref text);
					rating.GamesLost = Misc.PopInt(ref text);
					rating.GamesDrawn = Misc.PopInt(ref text);
					Misc.PopInt(ref text); // disconnects
					rating.BestRating = Misc.PopInt(ref text);
					rating.BestDate = Misc.PopString(ref text);

					// Strips one pair of enclosing parentheses, so "(abc)" becomes "abc". "()" is
					// left alone because its length is not above 2.
					if (rating.BestDate.Length > 2 && rating.BestDate[0] == '(' && rating.BestDate[rating.BestDate.Length - 1] == ')')
					{
						rating.BestDate = rating.BestDate.Substring(1, rating.BestDate.Length - 2);
					}

					// Rows whose current rating is 0 are dropped.
					if (rating.CurrentRating != 0)
					{
						// These four categories go to the front. Each is inserted at index 0, so
						// they end up in reverse order of arrival: Bullet then Blitz gives Blitz,
						// Bullet, then the other categories in arrival order.
						if (
							rating.Category == "5-minute" ||
							rating.Category == "Bullet" ||
							rating.Category == "Blitz" ||
							rating.Category == "Standard"
							)
						{
							IccServer.Ratings.Insert(0, rating);
						}
						else
						{
							IccServer.Ratings.Add(rating);
						}
					}
				}
				else
				{
					EndFinger();
				}
			}
		}

		/// <summary>
		/// Raises the ratings event only once per read, however often it is called.
		/// </summary>
		public void EndFinger()
		{
			if (IsReadingFinger)
			{
				IsReadingFinger = false;

				IccServer.OnEventRatingsAvailable();
			}
		}

		/// <summary>
		/// Leaves the list alone while a read is still filling it.
		/// </summary>
		public void PurgeRatings()
		{
			if (!IsReadingFinger)
			{
				IccServer.Ratings = null;
			}
		}

		/// <summary>
		/// To pump this object, simply check to see if there is any more data from
		/// the server, and if there is, strip it up into 'commands', 'datagrams',
		/// and 'plaintext' so we can deal with them more easily.
		/// </summary>
		/// <param name="stream">the stream from which we pull the raw data</param>
		public void Update(NetStream stream)
		{
			Byte[] data;

			// Pump the socket stream to grab some more data, which is a sequence
			// of bytes.  One or more of these bytes may be a command or datagram.

			// Of course, we may run into the case where the socket doesn't have
			// any more data for us right now, in which case data will be null,
			// and we can break out of our little loop.

			while ((data = stream.Receive()) != null)
			{
				// Decoding happens before the held-back byte is prepended. That byte was already
				// decoded with its own packet, so it is not decoded a second time.
				if (this.IccServer.Encryptor != null)
				{
					this.IccServer.Encryptor.Decode(data);
				}

				// A datagram's two-character start or end may be cut between two packets.

				if (_split != null)
				{
					data = Misc.AppendByteArray(_split, data, 0, data.Length);
					_split = null;
				}
				// A trailing 25 is held back, because the next byte decides whether it opens a
				// datagram with '(', closes one with ')' or stands alone. This keeps both bytes of
				// a start or end pair in one buffer, which the two-byte checks below need.
				if (data.Length > 0 && data[data.Length - 1] == COMMAND_DATAGRAM)
				{
					_split = new Byte[] { COMMAND_DATAGRAM };
					data = Misc.AppendByteArray(new Byte[0], data, 0, data.Length - 1);
				}

				// Every pass of the inner loop advances ich. Either plaintext is consumed up to a
				// command character, or the command character at ich is consumed by one of the
				// branches at the bottom.
				int ich = 0;

				while (ich < data.Length)
				{
					int ichEndCommand;
					int ichEndDatagram;
					int ichBeginNextCommand;

					// First, if we have received a partial command, then we're hoping
					// the next bit of data we receive contains a linefeed so we can
					// send it to the command processor, which will need to dig for more
					// data in order to send the reply.

					if (_command != null)
					{
						// A command line ends at the first CR, LF or command character. That
						// terminating byte is consumed and not passed on. With no end in this
						// packet, the bytes are kept and the next packet continues the line.
						if ((ichEndCommand = findCommand(data, ich, FindCommandParams.MatchEndOfLine)) == -1)
						{
							_command = Misc.AppendByteArray(_command, data, ich, data.Length - ich);
							ich = data.Length;
						}
						else
						{
							processCommand(Misc.AppendByteArray(_command, data, ich, ichEndCommand - ich));
							_command = null;
							ich = ichEndCommand + 1;
						}
					}

					// Next, if we have received a partial datagram, then we're hoping
					// the next bit of data we receive contains the ending '\x19)' characters
					// so we can send it to the datagram processor.

					if (_datagram != null)
					{
						// Inside a datagram only the pair 25 ')' ends it; other command characters
						// count as contents.
						if ((ichEndDatagram = findCommand(data, ich, FindCommandParams.MatchDatagramStopOnly)) == -1)
						{
							_datagram = Misc.AppendByteArray(_datagram, data, ich, data.Length - ich);
							ich = data.Length;
						}
						else
						{
							processDatagram(Misc.AppendByteArray(_datagram, data, ich, ichEndDatagram - ich));
							_datagram = null;
							// Skips both bytes of the closing pair.
							ich = ichEndDatagram + 2;
						}
					}

					// Anything up to the next command character is plaintext.
					// Add it to our plaintext queues and move on.

					if ((ichBeginNextCommand = findCommand(data, ich, FindCommandParams.DontMatchEndOfLine)) == -1)
					{
						processPlaintext(data, ich, data.Length - ich);
						ich = data.Length;
					}
					else if (ichBeginNextCommand != ich)
					{
						processPlaintext(data, ich, ichBeginNextCommand - ich);
						ich = ichBeginNextCommand;
					}

					// *** IMPORTANT NOTE! ***  
					// It is very important that we do \x19\x28 *before* \x19.  Otherwise,
					// we will think that a \x19\x28 is actually a plaintext command, and
					// we won't know when to stop figuring out what the command is.

					if (ich + 1 < data.Length && data[ich] == COMMAND_DATAGRAM && data[ich + 1] == '(')
					{
						// The contents start after the 25 '(' pair and may run on into later
						// packets.
						_datagram = new Byte[0];
						ich += 2;
					}
					else if (ich < data.Length && data[ich] == COMMAND_DATAGRAM)
					{
						// A lone 25 not followed by '(' is dropped, and the byte after it is read
						// as plaintext.
						ich++;
					}

					// A ping is answered once its line is complete.

					else if (ich < data.Length && data[ich] == COMMAND_PING)
					{
						// The command byte is kept as the first byte so that processCommand can
						// tell which reply to send once the line ends.
						_command = new Byte[1];
						_command[0] = data[ich++];
					}

					// A board that follows is acknowledged once its line is complete.

					else if (ich < data.Length && data[ich] == COMMAND_BOARD_FOLLOWS)
					{
						_command = new Byte[1];
						_command[0] = data[ich++];
					}

					// We just skip over 157 commands.

					else if (ich < data.Length && data[ich] == COMMAND_END_OF_BOARD)
					{
						ich++;
					}
				}
			}
		}

		/// <summary>
		/// Finds the next command character in the buffer, according to the given
		/// matching rule.
		/// </summary>
		/// <param name="data">the buffer to search</param>
		/// <param name="index">the index in the buffer at which to begin the search</param>
		/// <param name="type">what to match</param>
		/// <returns>-1 if nothing is found, or the index of the match</returns>
		protected int findCommand(Byte[] data, Int32 index, FindCommandParams type)
		{
			// MatchEndOfLine stops at CR, LF or any of the four command characters.
			// DontMatchEndOfLine stops only at the command characters. MatchDatagramStopOnly stops
			// only at a 25 followed by ')', with both bytes inside the buffer.
			for (; index < data.Length; index++)
			{
				if (type == FindCommandParams.MatchEndOfLine)
				{
					if (data[index] == '\r' || data[index] == '\n')
					{
						return index;
					}
				}

				if (type != FindCommandParams.MatchDatagramStopOnly)
				{
					if (
						data[index] == COMMAND_DATAGRAM ||
						data[index] == COMMAND_PING ||
						data[index] == COMMAND_END_OF_BOARD ||
						data[index] == COMMAND_BOARD_FOLLOWS
						)
					{
						return index;
					}
				}

				// A datagram ends with the sequence '\x19)'.

				if (type == FindCommandParams.MatchDatagramStopOnly)
				{
					if (index + 1 < data.Length && data[index] == COMMAND_DATAGRAM && data[index + 1] == ')')
					{
						return index;
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// Search for a sequence of bytes, much like regular expressions.
		/// </summary>
		/// <param name="data">the buffer to search</param>
		/// <param name="index">the index in the buffer at which to begin the search</param>
		/// <param name="seq">the sequence to search</param>
		/// <returns>-1 if the sequence isn't found, or the index to the sequence's first byte</returns>
		protected int findSequence(Byte[] data, Int32 index, String seq)
		{
			// The bound keeps the whole sequence inside the buffer: with 5 bytes and a 3-character
			// sequence, starts 0 to 2 are tried. Bytes are compared with chars, so only characters
			// below 256 can match.
			for (int size = seq.Length; index + size <= data.Length; index++)
			{
				if (data[index] == seq[0])
				{
					Boolean matched = true;

					for (Int32 iSeq = 1; iSeq < size; iSeq++)
					{
						if (data[index + iSeq] != seq[iSeq])
						{
							matched = false;
							break;
						}
					}

					if (matched)
					{
						return index;
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// This function is called with the raw bytes which makeup a datagram's
		/// contents.  It then deciphers the datagram based on the fields, and
		/// calls the event functions accordingly.
		/// </summary>
		/// <param name="data">the raw datagram buffer</param>
		protected void processDatagram(Byte[] data)
		{
			// Any datagram ends a finger read in progress.
			EndFinger();

			// An exception from parsing or handling one datagram is swallowed, so the rest of the
			// stream is still processed.
			try
			{
				IccDatagram datagram = new IccDatagram(IccServer, data);

				// The first field is the datagram type; types not listed below are ignored.
				int type = datagram.PopInt();

				switch (type)
				{
					case IccDatagram.DG_WHO_AM_I:
						{
							IccServer.OnEventWhoAmI(datagram.PopString());
							break;
						}

					case IccDatagram.DG_STARTED_OBSERVING:
						{
							datagram.ProcessStartedObserving();
							break;
						}

					case IccDatagram.DG_FLIP:
						{
							datagram.ProcessFlip();
							break;
						}

					case IccDatagram.DG_MOVE_LIST:
						{
							datagram.ProcessMoveList();
							break;
						}

					case IccDatagram.DG_MSEC:
						{
							datagram.ProcessClockMsec();
							break;
						}

					case IccDatagram.DG_SEND_MOVES:
						{
							datagram.ProcessOneMove();
							break;
						}

					case IccDatagram.DG_MY_GAME_RESULT:
						{
							datagram.ProcessGameResult();
							break;
						}

					case IccDatagram.DG_BACKWARD:
						{
							datagram.ProcessBackwards();
							break;
						}

					case IccDatagram.DG_TAKEBACK:
						{
							datagram.ProcessTakeback();
							break;
						}

					case IccDatagram.DG_KIBITZ:
						{
							datagram.ProcessKibitz();
							break;
						}

					case IccDatagram.DG_PERSONAL_TELL:
						{
							datagram.ProcessPersonalTell();
							break;
						}

					case IccDatagram.DG_SHOUT:
						{
							datagram.ProcessShout();
							break;
						}

					case IccDatagram.DG_MY_GAME_STARTED:
						{
							datagram.ProcessMyGameStarted();
							break;
						}

					case IccDatagram.DG_OFFERS_IN_MY_GAME:
						{
							datagram.ProcessOffers();
							break;
						}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// This function is called with the raw bytes which makeup a command
		/// protocol sequence.  It makes sure the reply follows the standard
		/// for ICC's protocols, then sends replies back to the server.
		/// </summary>
		/// <param name="data">the raw command protocol sequence</param>
		protected void processCommand(Byte[] data)
		{
			if (data.Length > 0)
			{
				if (data[0] == COMMAND_PING)
				{
					// The reply is the ping line with its first byte changed to 154 and a '\n'
					// appended, so bytes 156 'x' become 154 'x' '\n'. The caller's array is
					// changed in place.
					data[0] = COMMAND_ACK_PING;
					IccServer.Send(Misc.AppendByteArray(data, new Byte[] { (Byte)'\n' }, 0, 1));
				}
				else if (data[0] == COMMAND_BOARD_FOLLOWS)
				{
					// The board acknowledgement is only 155 and '\n'; the rest of the line is not
					// echoed.
					IccServer.Send(new Byte[] { COMMAND_ACK_BOARD, (Byte)'\n' });
				}
			}
		}

		/// <summary>
		/// This function is called to convert plaintext into the Received Q.  The
		/// plaintext is split into lines at every '\r' and '\n', and empty lines
		/// are dropped.  Text left at the end waits for the rest of its line, unless
		/// it ends like a prompt ("login: ", "password: ", "aics% ").
		/// </summary>
		/// <param name="data">the buffer holding the plaintext</param>
		/// <param name="index">the index of the plaintext's first byte</param>
		/// <param name="length">the number of bytes of plaintext</param>
		protected void processPlaintext(Byte[] data, Int32 index, Int32 length)
		{
			// Text held from the previous call is prepended, so a line cut between packets comes
			// out whole.
			String allText = _partial + _encoding.GetString(data, index, length);

			int begin = 0;
			int end = 0;

			while ((end = allText.IndexOfAny(CRLF, begin)) != -1)
			{
				// Empty lines are never queued.
				if (end != begin)
				{
					this.Received.Enqueue(allText.Substring(begin, end - begin));
				}

				begin = end + 1;

				// Also, eat up any remaining \r\n combinations that show up backwards.

				while (begin < allText.Length && (allText[begin] == '\r' || allText[begin] == '\n'))
				{
					begin++;
				}
			}

			_partial = allText.Substring(begin);

			// Prompts never get a line end, so text ending in ": " or "% " is queued at once. A
			// line cut by a packet boundary right after such a pair is therefore also queued
			// early, in two pieces.
			if (_partial.EndsWith(": ") || _partial.EndsWith("% "))
			{
				this.Received.Enqueue(_partial);
				_partial = "";
			}
		}

		protected void debug(String text, IccDatagram datagram)
		{
		}

		#region EnumType: FindCommandParams

		protected enum FindCommandParams
		{
			MatchDatagramStopOnly,
			DontMatchEndOfLine,
			MatchEndOfLine
		}

		#endregion
	}
}
