/*
 * Runs the timestamp handshake and stream cipher for an ICC server connection. The calls must run
 * in order. SendLocalIdentity creates and announces a receive key, and ReadServerIdentity parses
 * the server's key and builds send and receive encryptors. SendVerify then installs this object as
 * the server's encryptor and sends stored identifiers, ReadVerify checks the reply, and Activate
 * starts the clock that Stamp reads. State records progress, a failed read sets Disabled, and
 * Reset returns to Uninitialized and refills the static MixingTable.
 */
using System;

namespace ChessClub
{
	public class IccTimestamp : IccEncryptor
	{
		public enum TimestampState
		{
			Uninitialized,
			WaitingForServer,
			WaitingForVerify,
			Active,
			Disabled
		};

		public const char CHAR_TIME_UP = '\x0099';
		public const char CHAR_PING = '\x009C';
		public const char CHAR_END_OF_BOARD = '\x009D';
		public const char CHAR_BOARD_FOLLOWS = '\x009E';

		public const string STR_ACK_PING = "\x009A";
		public const string STR_ACK_BOARD = "\x009B";

		public IccServer IccServer;
		public TimestampState State;

		/// <summary>
		/// These fields are static, so every instance shares the generator state and the base time
		/// that Stamp reads.
		/// </summary>
		protected static int _randomState1 = 0;
		protected static int _randomState2 = 0;
		protected static long _baseTime = 0;

		protected TaldaZa.Util.SettingsFile _file = new TaldaZa.Util.SettingsFile ("Chess Club Machine Code");

		protected TimestampKey _receiveKey;
		protected TimestampKey _sendKey;
		protected TimestampKey _clientKey;

		protected TimestampEncryptor _sendEncryptor;
		protected TimestampEncryptor _receiveEncryptor;

		public static int[] MixingTable = new int[256];

		public string Imei
		{
			get { return _file.Get ("Imei", ""); }
			set { _file.Set ("Imei", value); }
		}

		public string MachineCode
		{
			get { return _file.Get ("MachineCode", ""); }
			set { _file.Set ("MachineCode", value); }
		}

		public bool IsEncrypting
		{
			// Outgoing data counts as encrypted from WaitingForServer onward, but incoming data
			// only from WaitingForVerify onward.
			get { return State == TimestampState.WaitingForServer || State == TimestampState.WaitingForVerify || State == TimestampState.Active; }
		}

		public bool IsDecrypting
		{
			get { return State == TimestampState.WaitingForVerify || State == TimestampState.Active; }
		}

		public bool IsActive
		{
			get { return State == TimestampState.Active; }
		}

		public IccTimestamp(IccServer server)
		{
			IccServer = server;
			Reset();
		}

		public void Reset()
		{
			State = TimestampState.Uninitialized;
			// Detach from the server here; SendVerify attaches this object again once both
			// encryptors exist.
			IccServer.Encryptor = null;

			_receiveKey = null;
			_sendKey = null;
			_clientKey = new ChessClubTimestampClientKey();

			_sendEncryptor = null;
			_receiveEncryptor = null;

			initialize();
		}

		public void SendLocalIdentity()
		{
			_receiveKey = new TimestampKey();
			IccServer.Send("Timestamp-Client " + _clientKey.KeyNumber + " " + _receiveKey.ToString() + "\n");
			State = TimestampState.WaitingForServer;
		}

		public bool ReadServerIdentity(string ss)
		{
			try
			{
				_sendKey = new TimestampKey(ss);
				// Both encryptors come from the same three keys and differ only in the seed key, 0
				// for sending and 1 for receiving. This needs _receiveKey, which SendLocalIdentity
				// sets.
				_sendEncryptor = new TimestampEncryptor(new TimestampKey(0u).encrypt(_receiveKey).encrypt(_sendKey).encrypt(_clientKey));
				_receiveEncryptor = new TimestampEncryptor(new TimestampKey(1u).encrypt(_receiveKey).encrypt(_sendKey).encrypt(_clientKey));
				return true;
			}
			catch (Exception)
			{
				State = TimestampState.Disabled;
				return false;
			}
		}

		public void SendVerify()
		{
			State = TimestampState.WaitingForVerify;
			IccServer.Encryptor = this;

			// The identifiers are generated once and kept in the settings file, so later sessions
			// reuse them.
			if (Imei == "")
				Imei = Guid.NewGuid().ToString();
			if (MachineCode == "")
				MachineCode = Guid.NewGuid().ToString();
			IccServer.Send("Quenby was here disk=\"" + Imei + "\" reg=\"" + MachineCode + "\" from=\"\" interface=\"\"\n");
		}

		public bool ReadVerify(string ss)
		{
			if (ss == "Quenby was here")
				return true;
			State = TimestampState.Disabled;
			IccServer.Encryptor = null;
			return false;
		}

		public void Activate()
		{
			State = TimestampState.Active;
			_baseTime = Misc.NowInMilliseconds;
		}

		public string Stamp()
		{
			// Before activation the stamp is empty; 1500 ms after Activate it returns "1500 " with
			// a trailing space.
			if (!IsActive)
				return "";
			long diff = Misc.NowInMilliseconds - _baseTime;
			return diff.ToString() + " ";
		}

		public void Encode(byte[] data)
		{
			_sendEncryptor.Encrypt(data);
		}

		public void Decode(byte[] data)
		{
			// Decoding also calls Encrypt, but on the receive encryptor, so the same transform
			// serves both directions.
			_receiveEncryptor.Encrypt(data);
		}

		protected void initialize()
		{
			_randomState1 = 0;
			_randomState2 = 0;
			for (var i = 0; i < 256; ++i)
				MixingTable[i] = stepGenerator(i);
		}

		protected int stepGenerator (int d)
		{
			// Two linear recurrences with separate moduli. From zeroed states with d = 0, the
			// first entry is 104729 + 48611 = 153340.
			_randomState1 = (_randomState1 * 3 + d + 104729) % 179424673;
			_randomState2 = (_randomState2 * 7 + d + 48611) % 86028121;
			return _randomState1 + _randomState2;
		}
	}
}
