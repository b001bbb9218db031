/*
 * Turns JSON text into plain .NET values and back, with a hand-written recursive reader and
 * writer. Parse reads one value through Value, which decides by the first character and recurses
 * into objects and arrays. Every reading helper moves one shared position forward through its ref
 * argument, and after the value only whitespace may follow. Write chooses by the value's run-time
 * type, testing strings before dictionaries and dictionaries before other enumerables, because
 * strings and dictionaries are enumerable too. Indentation is passed down as a newline string that
 * grows by two spaces at each level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValheimPlayerCards;

// Reads and writes JSON for the store and the API. Objects are read as dictionaries, arrays as
// lists, whole numbers as long and others as double.
internal static class Json
{
    public static object Parse(string text)
    {
        var pos = 0;
        var value = Value(text, ref pos);
        Skip(text, ref pos);
        // Text after the value throws with its offset; for example, "1 2" fails at 2.
        if (pos != text.Length) throw new FormatException($"JSON: unexpected text at {pos}");
        return value;
    }

    public static string Write(object value, bool indented)
    {
        var sb = new StringBuilder();
        // Starting with "\n" puts each top-level member on its own line, indented two spaces.
        Write(sb, value, indented ? "\n" : null);
        return sb.ToString();
    }

    // --- Writing -----------------------------------------------------------------------

    // newline is null when not indented; otherwise it carries the current indentation.
    static void Write(StringBuilder sb, object value, string newline)
    {
        // inner is the newline for child values; at the top level newline is "\n" and inner is "\n
        // ".
        var inner = newline == null ? null : newline + "  ";
        switch (value)
        {
            case null: sb.Append("null"); break;
            case string s: WriteString(sb, s); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            // float and double come before IFormattable, which they also implement, so that they
            // get the round-trip "R" format and read back to the same value. Integers go through
            // IFormattable in the invariant culture.
            case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); break;
            case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
            case IFormattable n: sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); break;
            // Keys must be strings, or the cast throws. The closing newline is written only if a
            // member was, so an empty dictionary gives "{}" and {a:1} indented gives "{\n  \"a\":
            // 1\n}".
            case IDictionary dict:
                sb.Append('{');
                var first = true;
                foreach (DictionaryEntry e in dict)
                {
                    sb.Append(first ? "" : ",").Append(inner);
                    WriteString(sb, (string)e.Key);
                    sb.Append(newline == null ? ":" : ": ");
                    Write(sb, e.Value, inner);
                    first = false;
                }
                sb.Append(first ? "" : newline).Append('}');
                break;
            // This case comes after the string and dictionary cases, so strings are not written as
            // arrays of characters.
            case IEnumerable list:
                sb.Append('[');
                var none = true;
                foreach (var e in list)
                {
                    sb.Append(none ? "" : ",").Append(inner);
                    Write(sb, e, inner);
                    none = false;
                }
                sb.Append(none ? "" : newline).Append(']');
                break;
            default: throw new ArgumentException($"JSON: cannot write {value.GetType().Name}");
        }
    }

    static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        sb.Append('"');
    }

    // --- Reading -----------------------------------------------------------------------

    static void Skip(string t, ref int pos)
    {
        while (pos < t.Length && char.IsWhiteSpace(t[pos])) pos++;
    }

    static object Value(string t, ref int pos)
    {
        Skip(t, ref pos);
        if (pos >= t.Length) throw new FormatException("JSON: unexpected end");
        switch (t[pos])
        {
            case '{':
                var obj = new Dictionary<string, object>();
                pos++;
                Skip(t, ref pos);
                // An empty object returns here. Otherwise each key must be a quoted string, so a
                // trailing comma fails in ReadString, and a repeated key keeps its last value.
                if (pos < t.Length && t[pos] == '}') { pos++; return obj; }
                while (true)
                {
                    Skip(t, ref pos);
                    var key = ReadString(t, ref pos);
                    Skip(t, ref pos);
                    Expect(t, ref pos, ':');
                    obj[key] = Value(t, ref pos);
                    Skip(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                    Expect(t, ref pos, '}');
                    return obj;
                }
            case '[':
                var list = new List<object>();
                pos++;
                Skip(t, ref pos);
                if (pos < t.Length && t[pos] == ']') { pos++; return list; }
                while (true)
                {
                    list.Add(Value(t, ref pos));
                    Skip(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                    Expect(t, ref pos, ']');
                    return list;
                }
            case '"': return ReadString(t, ref pos);
        }
        // The literals are compared by exact ordinal match of their letters.
        foreach (var (word, value) in new (string, object)[] { ("true", true), ("false", false), ("null", null) })
            if (string.CompareOrdinal(t, pos, word, 0, word.Length) == 0) { pos += word.Length; return value; }

        // The scan takes every sign, digit, dot and exponent character. A long is tried first, so
        // "42" gives 42L and "-5" gives -5L. "4.2e1" and numbers too large for a long, such as
        // "9223372036854775808", give a double. An empty scan means an unexpected character and
        // throws.
        var start = pos;
        while (pos < t.Length && "+-0123456789.eE".IndexOf(t[pos]) >= 0) pos++;
        var number = t.Substring(start, pos - start);
        if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole)) return whole;
        if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return real;
        throw new FormatException($"JSON: unexpected text at {start}");
    }

    static void Expect(string t, ref int pos, char c)
    {
        if (pos >= t.Length || t[pos] != c) throw new FormatException($"JSON: '{c}' expected at {pos}");
        pos++;
    }

    static string ReadString(string t, ref int pos)
    {
        Expect(t, ref pos, '"');
        var sb = new StringBuilder();
        while (true)
        {
            if (pos >= t.Length) throw new FormatException("JSON: unterminated string");
            var c = t[pos++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (pos >= t.Length) throw new FormatException("JSON: unterminated string");
            var e = t[pos++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    if (pos + 4 > t.Length || !int.TryParse(t.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                        throw new FormatException($"JSON: bad escape at {pos}");
                    sb.Append((char)code);
                    pos += 4;
                    break;
                // Any other escaped character is kept as itself, so \" \\ and \/ give " \ and /.
                default: sb.Append(e); break;
            }
        }
    }
}
