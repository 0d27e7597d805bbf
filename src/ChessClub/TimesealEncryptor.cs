using System;
using System.Text;

namespace ChessClub
{
    /// <summary>
    /// Performs FICS timeseal encryption on a block of data.
    /// </summary>
    public class TimesealEncryptor
    {
        /// <summary>
        /// Encrypt a string.
        /// </summary>
        /// <param name="data">The raw data</param>
        /// <param name="start">The start offset in the data to encode</param>
        /// <param name="length">The number of bytes to encode</param>
        /// <returns>The encrypted message</returns>
        public byte[] Encode(byte[] data, int start, int length)
        {
            // build the timestamp trailer
            long milliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond % 10000000;
            // Milliseconds are kept below 10,000,000, so the trailer is \x18, at most seven
            // digits, then \x19.
            string timestamp = "\x18" + milliseconds.ToString() + "\x19";
            byte[] timestampData = Encoding.GetBytes(timestamp);
            int totalSizeBeforePadding = length + timestampData.Length;

            // determine the encryption/ciphertext size, how much padding it has
            int ciphertextPadding = (12 - (totalSizeBeforePadding % 12)) % 12;
            // 20 data bytes plus a 9-byte trailer make 29, padded by 7 to 36; an exact multiple of
            // 12 gets no padding.
            int paddedSize = totalSizeBeforePadding + ciphertextPadding;

            // transform the plaintext DATA into CIPHERTEXT
            byte[] ciphertext = new byte[paddedSize + 2];
            // Two extra bytes hold the 0x80 and newline ending. start and length must lie within
            // data.
            for (int i = 0; i < length; i++)
                ciphertext[i] = data[start + i]; // the data we're encrypting
            for (int i = 0; i < timestampData.Length; i++)
                ciphertext[length + i] = timestampData[i]; // appending the timestamp
            for (int i = 0; i < ciphertextPadding; i++)
                ciphertext[totalSizeBeforePadding + i] = 0x31; // padding for the end
            // Within each 12-byte block, bytes 0 and 11, 2 and 9, and 4 and 7 trade places.
            for (int blockOfTwelve = 0; blockOfTwelve < paddedSize; blockOfTwelve += 12)
            {
                Swap(ciphertext, blockOfTwelve, blockOfTwelve + 11);
                Swap(ciphertext, blockOfTwelve + 2, blockOfTwelve + 9);
                Swap(ciphertext, blockOfTwelve + 4, blockOfTwelve + 7);
            }
            // The key repeats by absolute position; the byte cast wraps the subtraction modulo
            // 256.
            for (int i = 0; i < paddedSize; i++) // encrypt every byte with the key
                ciphertext[i] = (byte)(((ciphertext[i] | 0x80) ^ KeyData[i % KeyData.Length]) - 32); // xor it and subract 32

            // put on the "trailer" at the end
            ciphertext[paddedSize] = 0x80;
            ciphertext[paddedSize + 1] = 10;

            return ciphertext;
        }

        protected void Swap(byte[] data, int a, int b)
        {
            // An XOR swap zeroes the byte if a equals b; the pairs above always differ.
            data[b] ^= (data[a] ^= data[b]);
            data[a] ^= data[b];
        }

        protected static string Key = "TIMESEAL_KEY_PLACEHOLDER";
        /// <summary>
        /// Must stay declared before KeyData, since static fields initialise in textual order and
        /// KeyData uses it.
        /// </summary>
        protected static UTF8Encoding Encoding = new UTF8Encoding();
        protected static byte[] KeyData = Encoding.GetBytes(Key);
    }
}
