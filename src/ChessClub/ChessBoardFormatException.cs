/*
 * Defines an exception type that carries no message or data of its own.
 */
using System;

namespace ChessClub
{
	public class ChessBoardFormatException : Exception
	{
		public ChessBoardFormatException ()
		{
		}
	}
}
