using System;
using System.Security;
using System.Text;
using Microsoft.Xna.Framework;

namespace ChessClub
{
    /// <summary>
    /// Collection of miscellaneous functions.
    /// </summary>
    public static class Misc
    {
        /// <summary>
        /// Current time in milliseconds, truncated to an int.
        /// </summary>
        public static int NowInMilliseconds
        {
            // Ticks divided by TicksPerMillisecond counts milliseconds since year 1; the int cast
            // keeps only the low 32 bits, so the value wraps and can be negative. Use it only for
            // differences between nearby readings.
            get { return (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond); }
        }

        /// <summary>
        /// Test whether a character is a hexadecimal digit.
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public static bool IsHexDigit(char ch)
        {
            if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F')) return true;
            return false;
        }

        /// <summary>
        /// Decodes a single hexadecimal digit.
        /// </summary>
        /// <param name="ch">Hex digit, if any.</param>
        /// <returns>Value 0-15 of that hex number.</returns>
        public static int HexValue(char ch)
        {
            if (ch >= '0' && ch <= '9') return ch - '0';
            if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
            if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
            throw new Exception("illegal hex char '" + ch + "'");
        }

        /// <summary>
        /// Encodes a single hexadecimal digit.
        /// </summary>
        /// <param name="val">Value (4 low existent bits).</param>
        /// <returns>Hex digit.</returns>
        public static char HexDigit(int val)
        {
            // Output is upper-case, so 11 gives 'B'. HexValue accepts either case.
            if (val <= 9) return (char)('0' + val);
            if (val <= 15) return (char)('A' + (val - 10));
            throw new Exception("illegal hex digit " + val);
        }

        /// <summary>
        /// Encodes a player name for presentation by upper-casing its first letter and removing a "*" prefix.
        /// </summary>
        /// <param name="name">Unformatted name.</param>
        /// <returns>Formatted name.</returns>
        public static string FormatPlayerName(string name)
        {
            StringBuilder builder = new StringBuilder();
            // Only one leading '*' is removed, so "**ann" becomes "*ann" and keeps its star. An
            // empty name returns an empty string.
            if (name.Length > 0 && name[0] == '*') builder.Append(name.Substring(1));
            else builder.Append(name);
            if (builder.Length > 0)
                builder[0] = char.ToUpper(builder[0]);
            return builder.ToString();
        }

        /// <summary>
        /// Generates a player name from its name, title and rating.
        /// </summary>
        /// <param name="name">Player's name.</param>
        /// <param name="titles">Player's titles.</param>
        /// <param name="rating">Player's rating.</param>
        /// <returns></returns>
        public static string AssemblePlayerName(string name, string titles, int rating)
        {
            StringBuilder builder = new StringBuilder();
            // Same name formatting as FormatPlayerName, repeated here before the suffix is
            // appended.
            if (name.Length > 0 && name[0] == '*') builder.Append(name.Substring(1));
            else builder.Append(name);
            if (builder.Length > 0)
                builder[0] = char.ToUpper(builder[0]);
            // Example: "*smith" with titles "GM FM" and rating 2500 gives "Smith (GM, FM, 2500)".
            // With empty or null titles and rating 0, there are no parentheses at all.
            if ((titles != null && titles.Length > 0) || rating != 0)
            {
                builder.Append(" (");
                if (titles != null)
                {
                    builder.Append(titles.Replace(" ", ", "));
                    // The separator goes in only when both titles and a rating are present, so
                    // "GM" alone gives "(GM)" and 2500 alone gives "(2500)".
                    if (titles.Length != 0 && rating != 0)
                        builder.Append(", ");
                }
                if (rating != 0)
                    builder.Append(rating);
                builder.Append(")");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Test if text is precisely match. Case-sensitive.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        public static bool IsLine(string text, string match)
        {
            return text == match;
        }

        /// <summary>
        /// Test if text begins with match. Case-insensitive.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        public static bool LineBegins(string text, string match)
        {
            // If text is shorter than match, the result is false. An empty match always matches.
            return String.Compare(text, 0, match, 0, match.Length, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Test if text contains match. Case-sensitive.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        public static bool LineContains(string text, string match)
        {
            return text.Contains(match);
        }

        /// <summary>
        /// Tests whether the next word in a string is as specified.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="ich"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        public static bool NextWordIs(string text, int ich, string match)
        {
            // This length check keeps Substring from throwing when the match would run past the
            // end of text.
            if (text.Length < ich + match.Length) return false;
            return text.Substring(ich, match.Length) == match;
        }

        /// <summary>
        /// Pops the next field from a line, skipping whitespace.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string PopString(ref string text)
        {
            // Skip any leading blanks
            int ichStart = 0;
            // Only spaces and tabs separate fields. Example: "  e4\te5 " returns "e4" and leaves
            // "e5 ". Empty or all-blank text returns "" and leaves text empty.
            while (ichStart < text.Length && 
                (text[ichStart] == ' ' || text[ichStart] == '\t')) ichStart++;

            // Locate the end of the field
            int ichEnd = ichStart;
            while (ichEnd < text.Length &&
                (text[ichEnd] != ' ' && text[ichEnd] != '\t')) ichEnd++;
            // Blanks after the field are consumed too, so the remaining text starts at the next
            // field.
            int ichNext = ichEnd;
            while (ichNext < text.Length &&
                (text[ichNext] == ' ' || text[ichNext] == '\t')) ichNext++;

            // Break off the field
            string subText = text.Substring(ichStart, ichEnd - ichStart);
            text = text.Substring(ichNext);
            return subText;
        }

        /// <summary>
        /// Pops the next word from a line as an integer, or 0.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static int PopInt(ref string text)
        {
            string subText = Misc.PopString(ref text);
            // The first character must be a digit, so "-5" and "+5" give 0. Text like "12ab", or a
            // value too large for int, also gives 0 through the catch.
            if (subText.Length == 0 || subText[0] < '0' || subText[0] > '9') return 0;
            try { return int.Parse(subText); }
            catch { return 0; }
        }

        /// <summary>
        /// Appends the slice of the second array to the first array.
        /// </summary>
        /// <param name="array1">Array to append to.</param>
        /// <param name="array2">Provider array.</param>
        /// <param name="start">Start offset in array 2.</param>
        /// <param name="length">Length of data to append.</param>
        /// <returns>New array contatenating both arrays.</returns>
        public static byte[] AppendByteArray(byte[] array1, byte[] array2, int start, int length)
        {
            // Allocate a new array
            byte[] newArray = new byte[array1.Length + length];

            // Copy data from both arrays
            int i;
            for (i = 0; i < array1.Length; i++)
                newArray[i] = array1[i];
            // array1 is left unchanged and a new array is returned. Example: 3 bytes plus length 2
            // gives 5 bytes. start + length must stay within array2.
            for (i = 0; i < length; i++)
                newArray[array1.Length + i] = array2[start + i];
            return newArray;
        }

    }
}
