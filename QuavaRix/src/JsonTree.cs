/*
 * Parses JSON text into a tree of JsonTree nodes and offers accessors that check the node's kind.
 * Parse skips whitespace and calls ParseValue, which looks at the next character to choose the
 * object, array, string, bool, null or number reader. Every reader shares one index passed by ref
 * and leaves it just past what it consumed. Objects and arrays call back into ParseValue for their
 * members, so nesting is handled by recursion. Each JsonParseException carries the index where
 * parsing stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaRix
{
    // A JSON value as recursive data, deliberately distinct from JsonParser's flat
    // key/value map. The manifest needs lists and nesting that the flat model can't
    // represent, so it gets its own tree. Kind drives which accessor is valid;
    // accessing with the wrong kind throws InvalidOperationException rather than
    // returning a misleading default.
    public class JsonTree
    {
        /// <summary>
        /// Set only inside this class, by the factory methods below, and it decides which private
        /// field holds the value.
        /// </summary>
        public JsonKind Kind { get; private set; }

        /// <summary>
        /// Only the field that matches Kind is filled; the others keep their default values.
        /// </summary>
        bool _boolVal;
        double _numVal;
        string _strVal;
        List<JsonTree> _array;
        Dictionary<string, JsonTree> _object;

        public static JsonTree Null() { return new JsonTree { Kind = JsonKind.Null }; }
        public static JsonTree Bool(bool v) { return new JsonTree { Kind = JsonKind.Bool, _boolVal = v }; }
        public static JsonTree Number(double v) { return new JsonTree { Kind = JsonKind.Number, _numVal = v }; }
        /// <summary>
        /// A null argument is stored as an empty string, so AsString on such a node returns ""
        /// rather than null.
        /// </summary>
        public static JsonTree String(string v) { return new JsonTree { Kind = JsonKind.String, _strVal = v ?? "" }; }
        /// <summary>
        /// Keeps the caller's list itself, not a copy, so later changes to it show in this node;
        /// null becomes an empty list.
        /// </summary>
        public static JsonTree Array(List<JsonTree> items) { return new JsonTree { Kind = JsonKind.Array, _array = items ?? new List<JsonTree>() }; }
        /// <summary>
        /// Same as Array: the given dictionary is kept as is, and null becomes an empty one.
        /// </summary>
        public static JsonTree Object(Dictionary<string, JsonTree> fields) { return new JsonTree { Kind = JsonKind.Object, _object = fields ?? new Dictionary<string, JsonTree>() }; }

        public bool IsNull { get { return Kind == JsonKind.Null; } }

        public string AsString()
        {
            if (Kind != JsonKind.String) throw new InvalidOperationException("Expected string, got " + Kind);
            return _strVal;
        }

        // Like AsString but null for JSON null. Used for the revokedAt field
        // where "not present" and "present-as-null" mean the same thing.
        public string AsStringOrNull()
        {
            if (Kind == JsonKind.Null) return null;
            if (Kind != JsonKind.String) throw new InvalidOperationException("Expected string or null, got " + Kind);
            return _strVal;
        }

        public double AsNumber()
        {
            if (Kind != JsonKind.Number) throw new InvalidOperationException("Expected number, got " + Kind);
            return _numVal;
        }

        /// <summary>
        /// The cast truncates toward zero, so 3.9 gives 3 and -3.9 gives -3.
        /// </summary>
        public int AsInt() { return (int)AsNumber(); }

        public bool AsBool()
        {
            if (Kind != JsonKind.Bool) throw new InvalidOperationException("Expected bool, got " + Kind);
            return _boolVal;
        }

        /// <summary>
        /// Returns the node's own list, so editing it changes this tree.
        /// </summary>
        public List<JsonTree> AsArray()
        {
            if (Kind != JsonKind.Array) throw new InvalidOperationException("Expected array, got " + Kind);
            return _array;
        }

        public Dictionary<string, JsonTree> AsObject()
        {
            if (Kind != JsonKind.Object) throw new InvalidOperationException("Expected object, got " + Kind);
            return _object;
        }

        public JsonTree this[string key]
        {
            get
            {
                if (Kind != JsonKind.Object) throw new InvalidOperationException("Indexed string key on non-object (" + Kind + ")");
                JsonTree v;
                // A missing key yields a new Null node instead of throwing, so a lookup one level
                // deep is safe. Going two levels through a missing key still throws: if
                // "signature" is absent, ["signature"]["value"] indexes a Null node.
                return _object.TryGetValue(key, out v) ? v : Null();
            }
        }

        public JsonTree this[int idx]
        {
            get
            {
                if (Kind != JsonKind.Array) throw new InvalidOperationException("Indexed int key on non-array (" + Kind + ")");
                // Checks bounds here so the message includes both the index and the element count.
                if (idx < 0 || idx >= _array.Count) throw new IndexOutOfRangeException("Array index " + idx + " of " + _array.Count);
                return _array[idx];
            }
        }

        public static JsonTree Parse(string json)
        {
            // Position 0 is reported because no character has been read.
            if (json == null) throw new JsonParseException("input is null", 0);
            int i = 0;
            SkipWs(json, ref i);
            JsonTree v = ParseValue(json, ref i);
            SkipWs(json, ref i);
            // For "1 2" the value 1 ends at index 1, whitespace is skipped to index 2, and since 2
            // is not the length 3 the parse fails there.
            if (i != json.Length) throw new JsonParseException("trailing data after value", i);
            return v;
        }

        static JsonTree ParseValue(string s, ref int i)
        {
            // Covers empty input and a document that ends where a value is expected, such as
            // "[1,".
            if (i >= s.Length) throw new JsonParseException("unexpected end of input", i);
            char c = s[i];
            if (c == '{') return ParseObjectRec(s, ref i);
            if (c == '[') return ParseArrayRec(s, ref i);
            if (c == '"') return String(ReadString(s, ref i));
            if (c == 't' || c == 'f') return ParseBool(s, ref i);
            if (c == 'n') return ParseNull(s, ref i);
            // Only '-' or a digit can start a number, so "+1" and ".5" are rejected.
            if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber(s, ref i);
            throw new JsonParseException("unexpected character '" + c + "'", i);
        }

        static JsonTree ParseObjectRec(string s, ref int i)
        {
            i++; // consume '{'
            var o = new Dictionary<string, JsonTree>();
            SkipWs(s, ref i);
            // An empty object is handled before the loop, because the loop requires a key first.
            if (i < s.Length && s[i] == '}') { i++; return Object(o); }
            while (true)
            {
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new JsonParseException("expected string key in object", i);
                string k = ReadString(s, ref i);
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new JsonParseException("expected ':' after key '" + k + "'", i);
                i++;
                SkipWs(s, ref i);
                JsonTree v = ParseValue(s, ref i);
                // A repeated key overwrites the earlier one, so the last value wins.
                o[k] = v;
                SkipWs(s, ref i);
                if (i >= s.Length) throw new JsonParseException("unterminated object", i);
                // A trailing comma as in {"a":1,} loops back, finds '}' where a quoted key must
                // be, and throws.
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return Object(o); }
                throw new JsonParseException("expected ',' or '}' in object", i);
            }
        }

        static JsonTree ParseArrayRec(string s, ref int i)
        {
            i++; // consume '['
            var a = new List<JsonTree>();
            SkipWs(s, ref i);
            // In the loop a trailing comma as in [1,] reaches ParseValue at ']' and fails as an
            // unexpected character.
            if (i < s.Length && s[i] == ']') { i++; return Array(a); }
            while (true)
            {
                SkipWs(s, ref i);
                JsonTree v = ParseValue(s, ref i);
                a.Add(v);
                SkipWs(s, ref i);
                if (i >= s.Length) throw new JsonParseException("unterminated array", i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return Array(a); }
                throw new JsonParseException("expected ',' or ']' in array", i);
            }
        }

        static JsonTree ParseBool(string s, ref int i)
        {
            // Length is checked before Substring, so a truncated "tru" at the end of the input
            // throws "expected true/false".
            if (i + 4 <= s.Length && s.Substring(i, 4) == "true") { i += 4; return Bool(true); }
            if (i + 5 <= s.Length && s.Substring(i, 5) == "false") { i += 5; return Bool(false); }
            throw new JsonParseException("expected true/false", i);
        }

        static JsonTree ParseNull(string s, ref int i)
        {
            if (i + 4 <= s.Length && s.Substring(i, 4) == "null") { i += 4; return Null(); }
            throw new JsonParseException("expected null", i);
        }

        static JsonTree ParseNumber(string s, ref int i)
        {
            int start = i;
            // The scan only finds where the number ends. double.TryParse then checks it, so a lone
            // "-" becomes slice "-" and fails as a bad number.
            if (s[i] == '-') i++;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            if (i < s.Length && s[i] == '.')
            {
                i++;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            }
            // For "12.5e3," the slice is "12.5e3", which gives 12500, and i is left on the comma.
            string slice = s.Substring(start, i - start);
            double v;
            // InvariantCulture: JSON numbers always use '.' as the decimal separator,
            // whatever the server's culture is.
            if (!double.TryParse(slice, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new JsonParseException("bad number '" + slice + "'", start);
            return Number(v);
        }

        static string ReadString(string s, ref int i)
        {
            i++; // consume opening "
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                // A backslash that is the last character is appended as is. The loop then runs out
                // of input and throws "unterminated string".
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == '"') { sb.Append('"'); i += 2; }
                    else if (n == '\\') { sb.Append('\\'); i += 2; }
                    else if (n == '/') { sb.Append('/'); i += 2; }
                    else if (n == 'b') { sb.Append('\b'); i += 2; }
                    else if (n == 'f') { sb.Append('\f'); i += 2; }
                    else if (n == 'n') { sb.Append('\n'); i += 2; }
                    else if (n == 'r') { sb.Append('\r'); i += 2; }
                    else if (n == 't') { sb.Append('\t'); i += 2; }
                    else if (n == 'u' && i + 5 < s.Length)
                    {
                        int code;
                        if (!int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw new JsonParseException("bad \\u escape", i);
                        sb.Append((char)code);
                        i += 6;
                    }
                    else { sb.Append(n); i += 2; }
                    // Skips the plain append below, since the escape branch already consumed its
                    // characters.
                    continue;
                }
                sb.Append(s[i]);
                i++;
            }
            // The loop stops either at a closing quote or at the end of input, and only the quote
            // is valid.
            if (i >= s.Length) throw new JsonParseException("unterminated string", i);
            i++; // consume closing "
            return sb.ToString();
        }

        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                // Only space, tab, newline and carriage return count as whitespace.
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r') i++;
                else break;
            }
        }
    }
}
