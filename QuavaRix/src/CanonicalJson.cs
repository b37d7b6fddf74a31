using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaRix
{
    // The bytes a manifest's signature covers: UTF-8 without BOM and without whitespace, object
    // keys sorted by ordinal comparison, arrays in order. A whole number is written as plain
    // digits (1024, -3, 0), any other number in its shortest round-trip form.
    public static class CanonicalJson
    {
        public static byte[] Encode(JsonTree value)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value);
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        static void Write(StringBuilder sb, JsonTree v)
        {
            switch (v.Kind)
            {
                case JsonKind.Null: sb.Append("null"); break;
                case JsonKind.Bool: sb.Append(v.AsBool() ? "true" : "false"); break;
                case JsonKind.Number:
                    double n = v.AsNumber();
                    if (n == Math.Floor(n) && Math.Abs(n) < 9e18) sb.Append(((long)n).ToString(CultureInfo.InvariantCulture));
                    else sb.Append(n.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case JsonKind.String: WriteString(sb, v.AsString()); break;
                case JsonKind.Array:
                    sb.Append('[');
                    List<JsonTree> items = v.AsArray();
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Write(sb, items[i]);
                    }
                    sb.Append(']');
                    break;
                default:
                    Dictionary<string, JsonTree> fields = v.AsObject();
                    List<string> keys = new List<string>(fields.Keys);
                    keys.Sort(StringComparer.Ordinal);
                    sb.Append('{');
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        WriteString(sb, keys[i]);
                        sb.Append(':');
                        Write(sb, fields[keys[i]]);
                    }
                    sb.Append('}');
                    break;
            }
        }

        // Escapes as the heartbeat does: \" \\ \b \f \n \r \t, other chars below 0x20 as \u00xx.
        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"').Append(HeartbeatService.JsonEscape(s)).Append('"');
        }
    }
}
