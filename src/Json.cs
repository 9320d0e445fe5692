/*
 * A recursive-descent reader and a writer for JSON. Parse moves one shared index, passed by ref,
 * through Value, Text, Word and Skip; each advances it past what it consumed. Value dispatches on
 * the first character that is not white space and recurses for nested objects and arrays. Write
 * walks an object graph and picks the JSON form from each value's runtime type, with Quote
 * escaping every string and key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RamGuard {

    // JSON صغير يكفي الإعدادات والحالة والطلبات: كائن، مصفوفة، رقم، نص، منطقي، null.
    internal static class Json {
        /// <summary>
        /// Objects come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt; and every
        /// number as double. Malformed text throws FormatException.
        /// </summary>
        public static object Parse(string text) {
            int i = 0;
            object v = Value(text, ref i);
            Skip(text, ref i);
            // Only one value may be present, so "1 2" throws here.
            if (i != text.Length) throw new FormatException("json: trailing text at " + i);
            return v;
        }

        /// <summary>
        /// char.IsWhiteSpace also accepts Unicode spaces beyond the four that JSON names.
        /// </summary>
        private static void Skip(string s, ref int i) {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i) {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("json: unexpected end");
            char c = s[i];
            if (c == '{') {
                var d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                for (; ; ) {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("json: key expected at " + i);
                    string k = Text(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("json: ':' expected at " + i);
                    i++;
                    // A duplicate key keeps its last value.
                    d[k] = Value(s, ref i);
                    Skip(s, ref i);
                    // A trailing comma fails on the next pass: {"a":1,} throws for a missing key,
                    // and [1,] throws as a bad value.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw new FormatException("json: ',' or '}' expected at " + i);
                }
            }
            if (c == '[') {
                var l = new List<object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                for (; ; ) {
                    l.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw new FormatException("json: ',' or ']' expected at " + i);
                }
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double n;
            if (i == st || !double.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                throw new FormatException("json: bad value at " + st);
            // Integers come back as doubles too, so 8800 is 8800.0.
            return n;
        }

        private static bool Word(string s, ref int i, string w) {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static string Text(string s, ref int i) {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length) {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                // Raw control characters inside a string are kept as they are.
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end leaves the loop and ends in the unterminated-string
                // error.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e) {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("json: bad escape");
                        // Takes exactly four hex digits as one UTF-16 unit. A surrogate pair
                        // arrives as two escapes and joins in the builder; digits that are not hex
                        // throw FormatException.
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Covers the quote, backslash and slash escapes, and turns any other escaped
                    // character into itself, so backslash-q gives q.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("json: unterminated string");
        }

        public static string Write(object o) {
            var sb = new StringBuilder();
            Write(sb, o);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object o) {
            // string is tested before IEnumerable, and IDictionary before IEnumerable, since both
            // would also match the later, more general case.
            if (o == null) sb.Append("null");
            else if (o is string) Quote(sb, (string)o);
            else if (o is bool) sb.Append((bool)o ? "true" : "false");
            else if (o is double) sb.Append(((double)o).ToString("R", CultureInfo.InvariantCulture));
            else if (o is IFormattable) sb.Append(((IFormattable)o).ToString(null, CultureInfo.InvariantCulture));
            else if (o is IDictionary) {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in (IDictionary)o) {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys of any type become strings, so an int key 5 is written as "5".
                    Quote(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
            } else if (o is IEnumerable) {
                sb.Append('[');
                bool first = true;
                foreach (object x in (IEnumerable)o) {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, x);
                }
                sb.Append(']');
            } else Quote(sb, o.ToString());
        }

        private static void Quote(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char c in s) {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
