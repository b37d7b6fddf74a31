/*
 * Reads one flat JSON object into a string-to-string dictionary and never rejects bad input; it
 * returns whatever pairs were read before the first unexpected character. ParseObject moves a
 * single index through the text. SkipWs steps over whitespace, and ReadString decodes quoted keys
 * and values, escapes included. Unquoted values are kept as raw text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaRix
{
    /// <summary>Lenient reader for flat {string:string} JSON objects.</summary>
    public static class JsonParser
    {
        public static Dictionary<string, string> ParseObject(string json)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(json)) return result;

            int i = 0;
            SkipWs(json, ref i);
            // Input that does not open with '{' after whitespace gives an empty dictionary.
            if (i >= json.Length || json[i] != '{') return result;
            i++;

            while (i < json.Length)
            {
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] == '}') break;
                // Commas are skipped without checking their position, so {,,"a":"1"} still yields
                // a→1.
                if (json[i] == ',') { i++; continue; }
                // Any other character ends the loop, keeping the pairs collected so far.
                if (json[i] != '"') break;
                string key = ReadString(json, ref i);
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] != ':') break;
                i++;
                SkipWs(json, ref i);
                if (i >= json.Length) break;
                string value;
                if (json[i] == '"')
                {
                    value = ReadString(json, ref i);
                }
                else
                {
                    // The raw scan stops at a comma, '}' or whitespace: {"n": 42 } gives "42", and
                    // null stays as the text "null".
                    int start = i;
                    while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
                    value = json.Substring(start, i - start);
                }
                // With a duplicate key, the later value wins.
                result[key] = value;
            }
            return result;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static string ReadString(string s, ref int i)
        {
            // Expects i on the opening quote and leaves it just past the closing one.
            i++; // opening quote
            StringBuilder sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    int code;
                    if (n == '"') sb.Append('"');
                    else if (n == '\\') sb.Append('\\');
                    else if (n == 'n') sb.Append('\n');
                    else if (n == 'r') sb.Append('\r');
                    else if (n == 't') sb.Append('\t');
                    else if (n == 'b') sb.Append('\b');
                    else if (n == 'f') sb.Append('\f');
                    else if (n == 'u' && i + 5 < s.Length && int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                    {
                        // \uXXXX is one UTF-16 unit; the four hex digits are consumed here.
                        sb.Append((char)code);
                        // i + 5 < s.Length ensures all four hex digits exist; with the i += 2
                        // below, six characters are consumed in total.
                        i += 4;
                    }
                    else sb.Append(n);
                    // Any other escaped character, such as \/, is appended as itself.
                    i += 2;
                }
                else
                {
                    sb.Append(s[i]);
                    i++;
                }
            }
            // An unterminated string returns what was read and leaves i at the end.
            if (i < s.Length) i++; // closing quote
            return sb.ToString();
        }
    }

    public class JsonParseException : Exception
    {
        public int Offset { get; private set; }
        public JsonParseException(string message, int offset) : base(message + " (at offset " + offset + ")") { Offset = offset; }
    }
}
