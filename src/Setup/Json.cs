/*
 * Converts between JSON text and plain .NET values in both directions. Reading is a recursive
 * descent in which every reader shares one position, passed by ref, skips leading whitespace and
 * leaves the position just past what it consumed. Writing walks the value tree recursively into
 * one StringBuilder. The small accessors read a key from a parsed object and give a fallback or
 * null when the object, the key or the type does not fit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChiliSetup
{
    // The JSON of the payload's manifest and of install.manifest. Objects are
    // Dictionary<string, object>, arrays List<object>; whole numbers are long,
    // other numbers double.
    public static class Json
    {
        /// <summary>
        /// Throws FormatException naming the character position on any malformed text; empty or
        /// all-blank text fails as ending before a value.
        /// </summary>
        public static object Read(string text)
        {
            int at = 0;
            object value = Value(text, ref at);
            Space(text, ref at);
            // Trailing whitespace is allowed, but "1 2" fails here at the second value.
            if (at < text.Length) throw Fault(at, "text after the value");
            return value;
        }

        public static string Write(object value)
        {
            StringBuilder b = new StringBuilder();
            Write(b, value);
            return b.ToString();
        }

        // The value under `key` when `o` is an object and it has that type,
        // else the fallback.
        public static string S(object o, string key, string fallback)
        {
            string s = Get(o, key) as string;
            return s ?? fallback;
        }

        /// <summary>
        /// Only a long counts: "3.0" reads as a double because of its '.', so L gives the fallback
        /// for it.
        /// </summary>
        public static long L(object o, string key, long fallback)
        {
            object v = Get(o, key);
            return v is long ? (long)v : fallback;
        }

        public static bool B(object o, string key, bool fallback)
        {
            object v = Get(o, key);
            return v is bool ? (bool)v : fallback;
        }

        public static List<object> Arr(object o, string key)
        {
            return Get(o, key) as List<object>;
        }

        public static Dictionary<string, object> Obj(object o, string key)
        {
            return Get(o, key) as Dictionary<string, object>;
        }

        /// <summary>
        /// A missing key, a JSON null and a non-object all give null, so callers cannot tell them
        /// apart.
        /// </summary>
        static object Get(object o, string key)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        // ---- reading ---------------------------------------------------------

        static FormatException Fault(int at, string what)
        {
            return new FormatException(what + " at character " + at);
        }

        static void Space(string t, ref int at)
        {
            while (at < t.Length && (t[at] == ' ' || t[at] == '\t' || t[at] == '\r' || t[at] == '\n')) at++;
        }

        /// <summary>
        /// Dispatches on the first non-blank character; anything that is not a brace, bracket,
        /// quote or keyword is tried as a number.
        /// </summary>
        static object Value(string t, ref int at)
        {
            Space(t, ref at);
            if (at >= t.Length) throw Fault(at, "the text ends before a value");
            char c = t[at];
            if (c == '{')
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                at++;
                Space(t, ref at);
                if (at < t.Length && t[at] == '}') { at++; return o; }
                while (true)
                {
                    Space(t, ref at);
                    // A trailing comma such as {"a":1,} fails here, because a name must follow
                    // every comma.
                    if (at >= t.Length || t[at] != '"') throw Fault(at, "a name in quotes expected");
                    string key = Text(t, ref at);
                    Space(t, ref at);
                    if (at >= t.Length || t[at] != ':') throw Fault(at, "':' expected");
                    at++;
                    // A repeated name keeps the last value.
                    o[key] = Value(t, ref at);
                    Space(t, ref at);
                    if (at < t.Length && t[at] == ',') { at++; continue; }
                    if (at < t.Length && t[at] == '}') { at++; return o; }
                    throw Fault(at, "',' or '}' expected");
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                at++;
                Space(t, ref at);
                if (at < t.Length && t[at] == ']') { at++; return a; }
                while (true)
                {
                    // In [1,] the ']' reaches Value, falls through to Number with an empty span
                    // and fails there as "not a value".
                    a.Add(Value(t, ref at));
                    Space(t, ref at);
                    if (at < t.Length && t[at] == ',') { at++; continue; }
                    if (at < t.Length && t[at] == ']') { at++; return a; }
                    throw Fault(at, "',' or ']' expected");
                }
            }
            if (c == '"') return Text(t, ref at);
            // Word matches a prefix only, so "trueX" yields true and the caller then fails on the
            // X.
            if (Word(t, ref at, "true")) return true;
            if (Word(t, ref at, "false")) return false;
            if (Word(t, ref at, "null")) return null;
            return Number(t, ref at);
        }

        static bool Word(string t, ref int at, string word)
        {
            if (string.CompareOrdinal(t, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        /// <summary>
        /// Scans a loose run of digits, '.', 'e', 'E', '+' and '-' and lets the parsers judge it. A
        /// run of plain digits is whole, so "12" gives long 12, while "1e3" gives double 1000.
        /// </summary>
        static object Number(string t, ref int at)
        {
            int start = at;
            bool whole = true;
            if (at < t.Length && t[at] == '-') at++;
            while (at < t.Length && (char.IsDigit(t[at]) || t[at] == '.' || t[at] == 'e' || t[at] == 'E' || t[at] == '+' || t[at] == '-'))
            {
                if (!char.IsDigit(t[at])) whole = false;
                at++;
            }
            string s = t.Substring(start, at - start);
            long l;
            // A whole number too big for a long, such as 99999999999999999999, falls through and
            // becomes the double 1E+20.
            if (whole && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            // Requiring a final digit rejects spans like "1.", "1e" and a lone "-".
            if (s.Length > 0 && char.IsDigit(s[s.Length - 1]) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw Fault(start, "not a value");
        }

        /// <summary>
        /// Starts with the position on the opening quote and returns with it just past the closing
        /// one.
        /// </summary>
        static string Text(string t, ref int at)
        {
            StringBuilder b = new StringBuilder();
            at++;   // the opening quote
            while (true)
            {
                if (at >= t.Length) throw Fault(at, "the text ends inside a string");
                char c = t[at++];
                if (c == '"') return b.ToString();
                if (c < ' ') throw Fault(at - 1, "a control character inside a string");
                if (c != '\\') { b.Append(c); continue; }
                if (at >= t.Length) throw Fault(at, "the text ends inside a string");
                char e = t[at++];
                switch (e)
                {
                    case '"': case '\\': case '/': b.Append(e); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        int code;
                        if (at + 4 > t.Length || !int.TryParse(t.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Fault(at, "a \\u escape needs four hex digits");
                        b.Append((char)code);
                        at += 4;
                        break;
                    default: throw Fault(at - 1, "an unknown escape \\" + e);
                }
            }
        }

        // ---- writing ---------------------------------------------------------

        static void Write(StringBuilder b, object v)
        {
            // String must be tested before IEnumerable, since a string is enumerable and would
            // otherwise be written as an array of characters. For the same reason IDictionary
            // comes before IEnumerable. An int is widened and written like a long. A double uses
            // "R" so that reading it back gives the same value.
            if (v == null) b.Append("null");
            else if (v is string) Quote(b, (string)v);
            else if (v is bool) b.Append((bool)v ? "true" : "false");
            else if (v is long || v is int) b.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
            else if (v is double) b.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IDictionary)
            {
                b.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in (IDictionary)v)
                {
                    if (!first) b.Append(',');
                    first = false;
                    // Keys are cast to string, so a dictionary with other key types throws
                    // InvalidCastException.
                    Quote(b, (string)e.Key);
                    b.Append(':');
                    Write(b, e.Value);
                }
                b.Append('}');
            }
            else if (v is IEnumerable)
            {
                b.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)v)
                {
                    if (!first) b.Append(',');
                    first = false;
                    Write(b, item);
                }
                b.Append(']');
            }
            else throw new ArgumentException("JSON has no form for " + v.GetType().Name);
        }

        static void Quote(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
        }
    }
}
