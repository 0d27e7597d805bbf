using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChessServer
{
	// Stand-in: the server's half of ICC's timestamp handshake as Chess Club speaks it, written from the client's
	// IccTimestamp and TimestampKey: keys are traded as 32 hexadecimal digits; each direction's key mixes, from a seed
	// (0 client to server, 1 server to client), the client's key, the server's key and the client's fixed key (known
	// here by its number) through IccTimestamp's table; the bytes are XORed with a xorshift128 stream of that key.

	/// <summary>
	/// The keys of one timestamp connection, made from the client's "Timestamp-Client N KEY" line.
	/// </summary>
	public class IccTimestampServer
	{
		// the fixed client keys by their numbers: Chess Club's is 7
		static readonly Dictionary<int, uint[]> ClientKeys = new Dictionary<int, uint[]> { { 7, new uint[] { 0x43686573, 0x7320436c, 0x75622057, 0x50372021 } } };
		static readonly int[] Table = table();
		static readonly Random Random = new Random();

		public string ServerKey;
		public IccCipher Receive, Send;

		/// <summary>
		/// Null when the line is not a client key this server knows.
		/// </summary>
		public static IccTimestampServer Answer(string line)
		{
			string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			int number;
			uint[] fixedKey;
			if (words.Length != 3 || !int.TryParse(words[1], out number) || !ClientKeys.TryGetValue(number, out fixedKey) || words[2].Length != 32)
				return null;
			uint[] clientKey = new uint[4], serverKey = new uint[4];
			for (int i = 0; i < 4; i++)
			{
				if (!uint.TryParse(words[2].Substring(i * 8, 8), NumberStyles.AllowHexSpecifier, null, out clientKey[i]))
					return null;
				lock (Random)
					serverKey[i] = (uint)Random.Next() ^ ((uint)Random.Next() << 16);
			}
			IccTimestampServer keys = new IccTimestampServer();
			StringBuilder sb = new StringBuilder();
			foreach (uint word in serverKey)
				sb.Append(word.ToString("x8"));
			keys.ServerKey = sb.ToString();
			keys.Receive = new IccCipher(mix(mix(mix(seed(0), clientKey), serverKey), fixedKey));
			keys.Send = new IccCipher(mix(mix(mix(seed(1), clientKey), serverKey), fixedKey));
			return keys;
		}

		static uint[] seed(uint seed)
		{
			uint[] words = new uint[4];
			for (int i = 0; i < 4; i++)
				words[i] = seed = seed * 1664525u + 1013904223u;
			return words;
		}

		static uint[] mix(uint[] key, uint[] other)
		{
			uint[] words = (uint[])key.Clone();
			uint carry = 0;
			for (int round = 0; round < 6; round++)
			{
				for (int i = 0; i < 4; i++)
				{
					carry += words[i] ^ other[(i + round) % 4];
					carry = ((carry << 11) | (carry >> 21)) + (uint)Table[carry & 0xFF];
					words[i] = carry;
				}
			}
			return words;
		}

		// the client's IccTimestamp.MixingTable, from the same generator
		static int[] table()
		{
			int[] stuff = new int[256];
			int state1 = 0, state2 = 0;
			for (int d = 0; d < 256; d++)
			{
				state1 = (state1 * 3 + d + 104729) % 179424673;
				state2 = (state2 * 7 + d + 48611) % 86028121;
				stuff[d] = state1 + state2;
			}
			return stuff;
		}
	}

	/// <summary>
	/// One direction's stream: the same call encrypts and decrypts.
	/// </summary>
	public class IccCipher
	{
		uint[] _state;
		uint _output;
		int _outputBytes;

		public IccCipher(uint[] key)
		{
			_state = (uint[])key.Clone();
			_state[0] |= 1;
		}

		public void Apply(byte[] data, int start, int count)
		{
			for (int i = start; i < start + count; i++)
			{
				if (_outputBytes == 0)
				{
					uint t = _state[0] ^ (_state[0] << 11);
					_state[0] = _state[1];
					_state[1] = _state[2];
					_state[2] = _state[3];
					_output = _state[3] = _state[3] ^ (_state[3] >> 19) ^ t ^ (t >> 8);
					_outputBytes = 4;
				}
				data[i] ^= (byte)_output;
				_output >>= 8;
				_outputBytes--;
			}
		}
	}
}
