/*
 * Parses JSON text by recursive descent and writes strings back out as quoted JSON literals. Every
 * parsing helper shares one index that is passed by ref and advances it past what it consumed.
 * Parse and ParseObject are the entry points. Value dispatches on the first non-space character
 * and calls Str and Word. The S, N, B, O and A getters read one key and return an empty value,
 * zero or false instead of throwing when the dictionary, the key or the expected type is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// 极简 JSON：对象为 Dictionary<string, object>，数组为 List<object>，
// 数字为 double，另有 string、bool 和 null。
static class Json
{
    public static object Parse(string text)
    {
        int i = 0;
        object v = Value(text, ref i);
        Skip(text, ref i);
        // Text left over after one complete value is rejected, so "1 2" fails at index 2 instead
        // of returning 1.
        if (i < text.Length) throw Fail(i);
        return v;
    }

    public static Dictionary<string, object> ParseObject(string text)
    {
        // A valid array, scalar or null is refused here too, because the cast yields null for
        // anything but an object.
        var d = Parse(text) as Dictionary<string, object>;
        if (d == null) throw new FormatException("JSON 不是对象");
        return d;
    }

    public static Dictionary<string, object> AsDict(object v) { return v as Dictionary<string, object>; }

    static object Get(Dictionary<string, object> d, string key)
    {
        object v;
        // A null dictionary counts as a missing key, so the null that O returns can be passed
        // straight into another getter.
        return d != null && d.TryGetValue(key, out v) ? v : null;
    }

    public static string S(Dictionary<string, object> d, string key)
    {
        object v = Get(d, key);
        if (v == null) return "";
        if (v is string) return (string)v;
        // "R" gives a string that parses back to the same double, so 17 gives "17" and 0.1 gives
        // "0.1".
        if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
        if (v is bool) return (bool)v ? "true" : "false";
        return "";
    }

    /// <summary>
    /// Any non-number, including a numeric string such as "5", reads as 0.
    /// </summary>
    public static double N(Dictionary<string, object> d, string key) { return Get(d, key) is double n ? n : 0; }

    public static bool B(Dictionary<string, object> d, string key) { return Get(d, key) is bool b && b; }

    public static Dictionary<string, object> O(Dictionary<string, object> d, string key) { return Get(d, key) as Dictionary<string, object>; }

    /// <summary>
    /// A missing or non-array value gives a new empty list, so callers can loop without a null
    /// check; adding to that list does not change the dictionary.
    /// </summary>
    public static List<object> A(Dictionary<string, object> d, string key) { return Get(d, key) as List<object> ?? new List<object>(); }

    public static string[] StringArray(List<object> list)
    {
        var r = new List<string>();
        // Non-string items are dropped, so ["a", 1, null] gives ["a"].
        for (int i = 0; i < list.Count; i++) if (list[i] is string) r.Add((string)list[i]);
        return r.ToArray();
    }

    // 取文本开头的数字："17" → 17，"21-ea" → 21
    public static double ToNum(string s)
    {
        if (s == null) return 0;
        s = s.Trim();
        int n = s.StartsWith("-") ? 1 : 0;
        bool dot = false;
        // The scan takes a leading minus, digits and at most one dot, so "1.2.3" stops at the
        // second dot and gives 1.2.
        while (n < s.Length && (char.IsDigit(s[n]) || (s[n] == '.' && !dot)))
        {
            if (s[n] == '.') dot = true;
            n++;
        }
        double v;
        // Text with no leading digits, such as "ea" or a lone "-", leaves nothing to parse and
        // gives 0.
        return double.TryParse(s.Substring(0, n), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
    }

    public static string Q(string s)
    {
        if (s == null) return "\"\"";
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (char c in s)
        {
            if (c == '"') sb.Append("\\\"");
            else if (c == '\\') sb.Append("\\\\");
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    static Exception Fail(int i) { return new FormatException("JSON 格式错误，位置 " + i); }

    static void Skip(string t, ref int i)
    {
        while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
    }

    static object Value(string t, ref int i)
    {
        Skip(t, ref i);
        if (i >= t.Length) throw Fail(i);
        char c = t[i];
        if (c == '{')
        {
            var d = new Dictionary<string, object>();
            i++;
            Skip(t, ref i);
            // An empty object is handled before the loop because the loop demands a key, so a
            // trailing comma as in {"a":1,} still fails at the key check.
            if (i < t.Length && t[i] == '}') { i++; return d; }
            while (true)
            {
                Skip(t, ref i);
                if (i >= t.Length || t[i] != '"') throw Fail(i);
                string key = Str(t, ref i);
                Skip(t, ref i);
                if (i >= t.Length || t[i] != ':') throw Fail(i);
                i++;
                // A repeated key overwrites the earlier value, so {"a":1,"a":2} keeps 2.
                d[key] = Value(t, ref i);
                Skip(t, ref i);
                if (i < t.Length && t[i] == ',') { i++; continue; }
                if (i < t.Length && t[i] == '}') { i++; return d; }
                throw Fail(i);
            }
        }
        if (c == '[')
        {
            var l = new List<object>();
            i++;
            Skip(t, ref i);
            // After a comma the loop calls Value again, so [1,] reaches the number scan with no
            // digits and fails there.
            if (i < t.Length && t[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(t, ref i));
                Skip(t, ref i);
                if (i < t.Length && t[i] == ',') { i++; continue; }
                if (i < t.Length && t[i] == ']') { i++; return l; }
                throw Fail(i);
            }
        }
        if (c == '"') return Str(t, ref i);
        // Word compares only the next characters, so "trueX" matches true and then fails at X
        // because no separator follows.
        if (Word(t, ref i, "true")) return true;
        if (Word(t, ref i, "false")) return false;
        if (Word(t, ref i, "null")) return null;
        int start = i;
        while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
        double v;
        if (i == start || !double.TryParse(t.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw Fail(start);
        return v;
    }

    static bool Word(string t, ref int i, string w)
    {
        if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
        i += w.Length;
        return true;
    }

    static string Str(string t, ref int i)
    {
        var sb = new StringBuilder();
        // Skips the opening quote, which the caller has already checked.
        i++;
        while (i < t.Length)
        {
            char c = t[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (i >= t.Length) break;
            char e = t[i++];
            // Any other escaped character stands for itself, so \" gives a quote and \/ gives a
            // slash.
            if (e == 'n') sb.Append('\n');
            else if (e == 'r') sb.Append('\r');
            else if (e == 't') sb.Append('\t');
            else if (e == 'b') sb.Append('\b');
            else if (e == 'f') sb.Append('\f');
            else if (e == 'u')
            {
                if (i + 4 > t.Length) break;
                sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                i += 4;
            }
            else sb.Append(e);
        }
        // Reached when the text ends before the closing quote or in the middle of an escape.
        throw Fail(i);
    }
}
