/*
 * Keeps user settings as string name/value pairs in Values and stores them in an isolated-storage
 * file as UTF-8 lines of the form name=value. The constructor loads the file at once, and every
 * Set writes the whole file again. Get turns stored text back into the requested type: string,
 * Color and Guid are handled directly, other types through a static Parse(string) method, and
 * anything else as an enum. Load and Save discard any exception. A failed load leaves the previous
 * Values in place, and a failed save writes nothing further.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using TaldaZa.Animation;

namespace TaldaZa.Util
{
    /// <summary>
    /// Manages user preferences through a name/value pair in a text file.
    /// </summary>
    public class SettingsFile
    {
        // State
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        protected string _filename;
        protected UTF8Encoding _encoding;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="filename">Isolated storage filename.</param>
        public SettingsFile(string filename)
        {
            _filename = filename;
            _encoding = new UTF8Encoding();
            Load();
        }

        /// <summary>
        /// Loads values from storage.
        /// </summary>
        public void Load()
        {
            IsolatedStorageFileStream stream = null;
            try
            {
                // Entries are parsed into a separate dictionary and swapped in only at the end, so
                // a malformed file leaves Values unchanged.
                Dictionary<string, string> newValues = new Dictionary<string, string>();
                // OpenOrCreate turns a missing file into empty data, which gives an empty
                // dictionary.
                stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(_filename, FileMode.OpenOrCreate);
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                int ich = 0;
                while (ich < data.Length)
                {
                    // A name ends at the first '='. A last line with no trailing newline makes
                    // extractString throw, and the whole load is discarded.
                    string name = extractString(data, ref ich, '=');
                    string value = extractString(data, ref ich, '\n');
                    // If a name appears more than once, the later line wins.
                    newValues[name] = value;
                }
                Values = newValues;
            }
            catch (Exception) { }
            finally
            {
                if (stream != null) stream.Dispose();
            }
        }

        /// <summary>
        /// Saves the values in storage.
        /// </summary>
        public void Save()
        {
            IsolatedStorageFileStream stream = null;
            try
            {
                // FileMode.Create truncates the file, so the saved text replaces the old contents
                // completely.
                stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(_filename, FileMode.Create);
                StringBuilder chars = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in Values)
                    chars.Append(kv.Key + "=" + kv.Value.Replace('\n', '*') + "\n");
                byte[] data = _encoding.GetBytes(chars.ToString());
                stream.Write(data, 0, data.Length);
            }
            catch (Exception) { }
            finally
            {
                if (stream != null) stream.Dispose();
            }
        }

        /// <summary>
        /// Gets a value.
        /// </summary>
        /// <typeparam name="T">Return value's type.</typeparam>
        /// <param name="name">Variable name.</param>
        /// <param name="defaultValue">Variable name default value.</param>
        /// <returns></returns>
        public T Get<T>(string name, T defaultValue)
        {
            if (!Values.ContainsKey(name)) return defaultValue;
            if (typeof(T) == typeof(string)) return (T)(object)Values[name];
            if (typeof(T) == typeof(Color)) return (T)(object)AnimationUtils.StringToColor(Values[name]);
            if (typeof(T) == typeof(Guid)) return (T)(object)new Guid(Values[name]);
            // Types such as int, bool and double have a public static Parse(string). It is invoked
            // with a null target because it is static.
            MethodInfo method = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
            if (method != null) return (T)method.Invoke(null, new object[] { Values[name] });
            // Any other T is parsed as an enum, ignoring case. A non-enum type with no Parse
            // method throws here.
            return (T)Enum.Parse(typeof(T), Values[name], true);
        }

        /// <summary>
        /// Sets a value.
        /// </summary>
        /// <typeparam name="T">Set value's type.</typeparam>
        /// <param name="name">Value's name.</param>
        /// <param name="newValue">Value.</param>
        public void Set<T>(string name, T newValue)
        {
            // The value is stored as ToString() text, and Get must be able to parse that text
            // back.
            Values[name] = newValue.ToString();
            Save();
        }

        // Extracts a delimited string from a block of data.
        protected string extractString(byte[] data, ref int ich, char delim)
        {
            int ichStart = ich;
            while (ich < data.Length && data[ich] != delim) ich++;
            // A missing delimiter throws, and Load catches the exception.
            if (ich >= data.Length || data[ich] != delim) throw new IsolatedStorageException();
            ich++;
            // The length leaves out the delimiter. For "name=x", starting at 0, ich stops at 4 and
            // moves to 5, so 5 - 0 - 1 = 4 bytes decode to "name".
            return _encoding.GetString(data, ichStart, ich - ichStart - 1);
        }
    }

}
