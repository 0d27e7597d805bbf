namespace ChessClub
{
	// SHELLS (issue 7): replaced by the real timestamp key exchange and cipher.
	public class TimestampKey
	{
		public int KeyNumber;
		public TimestampKey() { }
		public TimestampKey(string text) { }
		public TimestampKey(uint seed) { }
		public TimestampKey encrypt(TimestampKey other) { return this; }
	}

	public class ChessClubTimestampClientKey : TimestampKey { }

	public class TimestampEncryptor
	{
		public TimestampEncryptor(TimestampKey key) { }
		public void Encrypt(byte[] data) { }
	}
}
