using System;
using System.Globalization;
using System.Text;

namespace ChessClub
{
	/// <summary>
	/// A 128-bit key of ICC's timestamp handshake.  The client and the server each
	/// make a random key and trade them as hexadecimal text; both then combine the
	/// two traded keys and the client's fixed key into one key for each direction.
	/// </summary>
	public class TimestampKey
	{
		public const int Size = 4;
		protected const int Rounds = 6;

		/// <summary>
		/// The number by which the server knows a fixed client key; 0 for other keys.
		/// </summary>
		public int KeyNumber;

		protected internal uint[] _words = new uint[Size];

		protected static Random _random = new Random();

		/// <summary>
		/// A new random key.
		/// </summary>
		public TimestampKey()
		{
			// One Random is shared by every instance and its methods are not made for concurrent
			// calls, so all draws go through the lock.
			lock (_random)
			{
				// Next returns only 31 bits; XORing in a second value shifted left by 16 fills the
				// top bit as well.
				for (int i = 0; i < Size; i++)
					_words[i] = (uint)_random.Next() ^ ((uint)_random.Next() << 16);
			}
		}

		/// <summary>
		/// The key in its wire form (see ToString); throws a FormatException if the text is not one.
		/// </summary>
		public TimestampKey(string text)
		{
			// Surrounding whitespace, such as a line ending, is dropped before the length check;
			// exactly 32 hex digits must remain, 8 per word, first word first.
			text = text.Trim();
			if (text.Length != Size * 8)
				throw new FormatException("not a timestamp key: " + text);
			for (int i = 0; i < Size; i++)
				_words[i] = uint.Parse(text.Substring(i * 8, 8), NumberStyles.AllowHexSpecifier);
		}

		/// <summary>
		/// A key spread from a small seed, the starting point of a direction's key.
		/// </summary>
		public TimestampKey(uint seed)
		{
			for (int i = 0; i < Size; i++)
			{
				// A linear congruential step, so equal seeds always give equal keys; seed 0 gives
				// 1013904223 as the first word.
				seed = seed * 1664525u + 1013904223u;
				_words[i] = seed;
			}
		}

		protected TimestampKey(uint[] words)
		{
			Array.Copy(words, _words, Size);
		}

		/// <summary>
		/// Mixes the other key into a copy of this one, through IccTimestamp's table.
		/// </summary>
		public TimestampKey encrypt(TimestampKey other)
		{
			// Works on a copy, so neither this key nor the other changes.
			uint[] words = (uint[])_words.Clone();
			uint carry = 0;
			for (int round = 0; round < Rounds; round++)
			{
				for (int i = 0; i < Size; i++)
				{
					// The carry runs through all 24 steps, 6 rounds of 4 words, so each output
					// word depends on every word before it; the other key's words shift one place
					// each round.
					carry += words[i] ^ other._words[(i + round) % Size];
					// A rotation left by 11 of the 32-bit carry; carry & 0xFF needs MixingTable to
					// have at least 256 entries.
					carry = ((carry << 11) | (carry >> 21)) + (uint)IccTimestamp.MixingTable[carry & 0xFF];
					words[i] = carry;
				}
			}
			return new TimestampKey(words);
		}

		/// <summary>
		/// The wire form: 32 hexadecimal digits.
		/// </summary>
		public override string ToString()
		{
			StringBuilder b = new StringBuilder();
			// x8 pads each word to 8 lower-case digits, which the parsing constructor reads back.
			for (int i = 0; i < Size; i++)
				b.Append(_words[i].ToString("x8"));
			return b.ToString();
		}
	}

	/// <summary>
	/// This app's fixed client key; the server finds it by its KeyNumber.
	/// </summary>
	public class ChessClubTimestampClientKey : TimestampKey
	{
		public ChessClubTimestampClientKey()
			: base(new uint[] { 0x43686573, 0x7320436c, 0x75622057, 0x50372021 })
		{
			KeyNumber = 7;
		}
	}

	/// <summary>
	/// A stream cipher: each byte is XORed with the next byte of a xorshift128
	/// stream seeded by the key, so that the same Encrypt both encodes and decodes,
	/// as long as both ends see the same bytes in the same order.
	/// </summary>
	public class TimestampEncryptor
	{
		protected uint[] _state = new uint[TimestampKey.Size];
		protected uint _output;
		protected int _outputBytes;

		public TimestampEncryptor(TimestampKey key)
		{
			Array.Copy(key._words, _state, TimestampKey.Size);
			_state[0] |= 1; // xorshift never leaves an all-zero state
		}

		public void Encrypt(byte[] data)
		{
			// The stream position is kept in _output and _outputBytes between calls, so a message
			// gives the same result whether passed in one array or in pieces.
			for (int i = 0; i < data.Length; i++)
			{
				if (_outputBytes == 0)
				{
					_output = next();
					_outputBytes = 4;
				}
				// Each 32-bit output is used low byte first.
				data[i] ^= (byte)_output;
				_output >>= 8;
				_outputBytes--;
			}
		}

		protected uint next()
		{
			uint t = _state[0] ^ (_state[0] << 11);
			_state[0] = _state[1];
			_state[1] = _state[2];
			_state[2] = _state[3];
			_state[3] = _state[3] ^ (_state[3] >> 19) ^ t ^ (t >> 8);
			return _state[3];
		}
	}
}
