/*
 * Reads and writes JSON text using plain .NET values: objects become JObj, arrays List<object>,
 * numbers long or double, plus string, bool and null. Parse walks the text with one position index
 * passed by ref through ParseValue, ParseString, Match and Expect, each advancing it past what it
 * consumed. Write recurses over the same shapes and emits ASCII-only text, so a parsed value
 * written back keeps its key order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TtCmd
{
    // Insertion-ordered JSON object, so reads/writes preserve key order.
    internal sealed class JObj : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// order lists keys by first insertion and map holds their values; the indexer setter and
        /// Remove keep the two in step, so each key appears once in order.
        /// </summary>
        private readonly List<string> order = new List<string>();
        private readonly Dictionary<string, object> map = new Dictionary<string, object>();

        public object this[string key]
        {
            // A missing key and a key stored with null both read as null; Has tells them apart.
            get { return map.TryGetValue(key, out var v) ? v : null; }
            set
            {
                // Reassigning an existing key keeps its original position; only new keys go to the
                // end.
                if (!map.ContainsKey(key)) order.Add(key);
                map[key] = value;
            }
        }

        public bool Has(string key) { return map.ContainsKey(key); }
        public void Remove(string key)
        {
            // order is only touched when map really had the key, so the two never drift apart.
            if (map.Remove(key)) order.Remove(key);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Setting an existing key while enumerating is fine, but adding or removing one
            // changes order and makes the List enumerator throw.
            foreach (var k in order) yield return new KeyValuePair<string, object>(k, map[k]);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Supports collection-initializer syntax; unlike Dictionary.Add, a repeated key overwrites
        /// instead of throwing.
        /// </summary>
        public void Add(string key, object value)
        {
            this[key] = value;
        }

        public int Int(string key, int fallback = 0)
        {
            return Json.ToInt(this[key], fallback);
        }

        public bool Bool(string key, bool fallback = false)
        {
            // Only a stored bool counts; the string "true" or the number 1 gives the fallback.
            return this[key] is bool b ? b : fallback;
        }

        public double Num(string key, double fallback = 0)
        {
            // The parser yields numbers as long or double, and code may store an int, so all three
            // are accepted. A numeric string gives the fallback here, unlike Int, which parses
            // strings.
            return this[key] is long l ? l : this[key] is int i ? i : this[key] is double d ? d : fallback;
        }

        public string Str(string key, string fallback = "")
        {
            // Any non-null value is turned into text, e.g. a parsed long 5 gives "5"; the fallback
            // applies only to missing or null.
            return this[key]?.ToString() ?? fallback;
        }
    }

    internal static class Json
    {
        public static int ToInt(object v, int fallback = 0)
        {
            // long and double are cast, so doubles truncate toward zero: 2.9 gives 2, -2.9 gives
            // -2. A string such as "12.5" fails int parsing and gives the fallback.
            switch (v)
            {
                case int i: return i;
                case long l: return (int)l;
                case double d: return (int)d;
                case string s when int.TryParse(s, out var i): return i;
                default: return fallback;
            }
        }

        public static string Write(object value)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case string s: WriteString(sb, s); break;
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                // "R" writes enough digits that parsing the text back yields the same double.
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case JObj obj:
                    sb.Append('{');
                    var first = true;
                    foreach (var kv in obj)
                    {
                        if (!first) sb.Append(", ");
                        first = false;
                        WriteString(sb, kv.Key);
                        sb.Append(": ");
                        WriteValue(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                // Only List<object> is written as an array; other collections reach the default
                // case.
                case List<object> list:
                    sb.Append('[');
                    for (var k = 0; k < list.Count; k++)
                    {
                        if (k > 0) sb.Append(", ");
                        WriteValue(sb, list[k]);
                    }
                    sb.Append(']');
                    break;
                // Any other type, e.g. an enum or char, is written as its ToString text in quotes.
                default: WriteString(sb, v.ToString() ?? ""); break;
            }
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static object Parse(string text)
        {
            var p = 0;
            var v = ParseValue(text, ref p);
            SkipWs(text, ref p);
            // Only whitespace may follow the value, so "1 2" is rejected; empty text fails inside
            // ParseValue.
            if (p != text.Length) throw new FormatException("Trailing data in JSON");
            return v;
        }

        /// <summary>
        /// char.IsWhiteSpace accepts more characters than the four JSON whitespace characters.
        /// </summary>
        private static void SkipWs(string s, ref int p) { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }

        private static object ParseValue(string s, ref int p)
        {
            SkipWs(s, ref p);
            if (p >= s.Length) throw new FormatException("Unexpected end of JSON");
            switch (s[p])
            {
                case '{':
                    {
                        p++;
                        var obj = new JObj();
                        SkipWs(s, ref p);
                        // The empty object is handled before the loop because the loop always
                        // expects a key.
                        if (p < s.Length && s[p] == '}') { p++; return obj; }
                        while (true)
                        {
                            SkipWs(s, ref p);
                            var key = ParseString(s, ref p);
                            SkipWs(s, ref p);
                            Expect(s, ref p, ':');
                            // A repeated key overwrites the earlier value but keeps its first
                            // position.
                            obj[key] = ParseValue(s, ref p);
                            SkipWs(s, ref p);
                            // After a comma the loop demands another key, so a trailing comma
                            // fails in ParseString.
                            if (p < s.Length && s[p] == ',') { p++; continue; }
                            break;
                        }
                        Expect(s, ref p, '}');
                        return obj;
                    }
                case '[':
                    {
                        p++;
                        var list = new List<object>();
                        SkipWs(s, ref p);
                        if (p < s.Length && s[p] == ']') { p++; return list; }
                        while (true)
                        {
                            list.Add(ParseValue(s, ref p));
                            SkipWs(s, ref p);
                            // A trailing comma in an array makes ParseValue meet ']' and throw.
                            if (p < s.Length && s[p] == ',') { p++; continue; }
                            break;
                        }
                        Expect(s, ref p, ']');
                        return list;
                    }
                case '"':
                    return ParseString(s, ref p);
                default:
                    // Literals are matched case-sensitively and tried before the number scan.
                    if (Match(s, ref p, "true")) return true;
                    if (Match(s, ref p, "false")) return false;
                    if (Match(s, ref p, "null")) return null;
                    {
                        var start = p;
                        while (p < s.Length && "+-0123456789.eE".IndexOf(s[p]) >= 0) p++;
                        var num = s.Substring(start, p - start);
                        // An empty run means the character starts no value, e.g. '}' or a letter;
                        // p still points at it for the message.
                        if (num.Length == 0) throw new FormatException($"Unexpected '{s[p]}' in JSON");
                        if (long.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out var li)) return li;
                        return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
                    }
            }
        }

        private static bool Match(string s, ref int p, string word)
        {
            // p moves only on a full match; text ending partway through the word compares unequal.
            if (string.CompareOrdinal(s, p, word, 0, word.Length) != 0) return false;
            p += word.Length;
            return true;
        }

        private static void Expect(string s, ref int p, char c)
        {
            // Consumes exactly one expected character, or throws at end of text or on any other
            // character.
            if (p >= s.Length || s[p] != c) throw new FormatException($"Expected '{c}' in JSON");
            p++;
        }

        private static string ParseString(string s, ref int p)
        {
            Expect(s, ref p, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (p >= s.Length) throw new FormatException("Unterminated string in JSON");
                var c = s[p++];
                if (c == '"') break;
                // Raw characters, including control characters, are copied through unchanged.
                if (c != '\\') { sb.Append(c); continue; }
                // An escape cut off by the end of the text is a bad escape too.
                switch (p < s.Length ? s[p++] : '\0')
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u' when p + 4 <= s.Length: sb.Append((char)int.Parse(s.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); p += 4; break;
                    default: throw new FormatException("Bad escape in JSON");
                }
            }
            return sb.ToString();
        }
    }
}
