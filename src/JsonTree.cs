/*
 * Parses and writes the comment-tolerant JSON of .vrsettings files as a tree of plain
 * dictionaries, lists and scalars. A recursive-descent parser moves one index through the text by
 * ref: Parse drives ParseValue, which recurses for objects and arrays and leans on SkipSpace,
 * Expect, Take and ParseString. ToText drives Write, which recurses with a depth used for
 * indentation. Comments are dropped on reading and never written, so a read-modify-write loses
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// 设置面板改的是 SteamVR 的 .vrsettings，它是带 // 注释的 JSON，没法走 JsonUtility。
/// 树用到的类型是 Dictionary&lt;string, object&gt;、List&lt;object&gt;、string、bool、long、double、null。
/// </summary>
public static class JsonTree
{
    public static Dictionary<string, object> ReadFile(string path)
    {
        // Throws InvalidCastException if the top-level value is not an object; file and format
        // errors propagate.
        return (Dictionary<string, object>)Parse(System.IO.File.ReadAllText(path, Encoding.UTF8));
    }

    public static void WriteFile(string path, object root)
    {
        System.IO.File.WriteAllText(path, ToText(root), new UTF8Encoding(false));
    }

    public static string ToText(object root)
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, root, 0);
        sb.Append('\n');
        return sb.ToString();
    }

    public static object Parse(string text)
    {
        int i = 0;
        object value = ParseValue(text, ref i);
        SkipSpace(text, ref i);
        // Anything but whitespace or comments after the first value is an error, e.g. two objects
        // back to back.
        if (i != text.Length) throw new FormatException("JSON 第 " + i + " 个字符后面还有内容");
        return value;
    }

    // ---------- 解析 ----------

    private static void SkipSpace(string s, ref int i)
    {
        while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\uFEFF')) i++;
        // A // comment runs to the end of its line and counts as whitespace, like the space after it.
        if (i + 1 < s.Length && s[i] == '/' && s[i + 1] == '/')
        {
            while (i < s.Length && s[i] != '\n') i++;
            // Recursing also skips the whitespace and any further comment lines after this one. A
            // lone slash is not a comment and is left for the caller.
            SkipSpace(s, ref i);
        }
    }

    private static object ParseValue(string s, ref int i)
    {
        SkipSpace(s, ref i);
        if (i >= s.Length) throw new FormatException("JSON 提前结束");
        char c = s[i];
        if (c == '{')
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            i++;
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return map; }
            while (true)
            {
                SkipSpace(s, ref i);
                string key = ParseString(s, ref i);
                SkipSpace(s, ref i);
                Expect(s, ref i, ':');
                // A repeated key overwrites the earlier value, so the last one wins.
                map[key] = ParseValue(s, ref i);
                SkipSpace(s, ref i);
                // After a comma the loop expects another member, so a trailing comma before '}'
                // throws in ParseString; in arrays the same case throws because ParseValue finds
                // no number at ']'.
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            Expect(s, ref i, '}');
            return map;
        }
        if (c == '[')
        {
            List<object> list = new List<object>();
            i++;
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true)
            {
                list.Add(ParseValue(s, ref i));
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            Expect(s, ref i, ']');
            return list;
        }
        if (c == '"') return ParseString(s, ref i);
        if (Take(s, ref i, "true")) return true;
        if (Take(s, ref i, "false")) return false;
        if (Take(s, ref i, "null")) return null;

        int start = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E')) i++;
        string num = s.Substring(start, i - start);
        if (num.Length == 0) throw new FormatException("JSON 第 " + start + " 个字符处无法解析");
        long whole;
        // Integers become long and everything else double: "42" gives 42L, while "1.5", "1e3" or
        // an integer too big for long fail this parse and become double.
        if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole)) return whole;
        return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static void Expect(string s, ref int i, char c)
    {
        if (i >= s.Length || s[i] != c) throw new FormatException("JSON 第 " + i + " 个字符处应为 " + c);
        i++;
    }

    private static bool Take(string s, ref int i, string word)
    {
        // The length-limited ordinal compare returns nonzero when the text ends before the word
        // does. It matches a prefix only, so "trueX" is taken as true and the leftover X fails at
        // the caller's next Expect.
        if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
        i += word.Length;
        return true;
    }

    private static string ParseString(string s, ref int i)
    {
        Expect(s, ref i, '"');
        StringBuilder sb = new StringBuilder();
        while (true)
        {
            if (i >= s.Length) throw new FormatException("JSON 字符串没有结束");
            char c = s[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (i >= s.Length) throw new FormatException("JSON 字符串没有结束");
            char e = s[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                // Any other escaped character stands for itself, which covers \", \\ and \/.
                default: sb.Append(e); break;
            }
        }
    }

    // ---------- 写出 ----------

    private static void Write(StringBuilder sb, object v, int depth)
    {
        IDictionary<string, object> map = v as IDictionary<string, object>;
        System.Collections.IList list = v as System.Collections.IList;

        if (map != null)
        {
            // Empty containers stay on one line; otherwise each member gets its own line, one
            // level deeper than its brackets.
            if (map.Count == 0) { sb.Append("{}"); return; }
            sb.Append("{\n");
            int n = 0;
            foreach (KeyValuePair<string, object> e in map)
            {
                Indent(sb, depth + 1);
                sb.Append('"').Append(Escape(e.Key)).Append("\": ");
                Write(sb, e.Value, depth + 1);
                // A comma follows every member but the last, counted with n because a dictionary
                // has no index.
                sb.Append(++n < map.Count ? ",\n" : "\n");
            }
            Indent(sb, depth);
            sb.Append('}');
            return;
        }
        if (list != null && !(v is string))
        {
            if (list.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            for (int i = 0; i < list.Count; i++)
            {
                Indent(sb, depth + 1);
                Write(sb, list[i], depth + 1);
                sb.Append(i + 1 < list.Count ? ",\n" : "\n");
            }
            Indent(sb, depth);
            sb.Append(']');
            return;
        }
        if (v == null) { sb.Append("null"); return; }
        if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
        if (v is string) { sb.Append('"').Append(Escape((string)v)).Append('"'); return; }
        // "R" keeps doubles round-trippable, but a whole double such as 1.0 is written as 1 and
        // comes back as a long on the next Parse.
        if (v is double) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
        if (v is float) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
        // long 等整数 —— 原样写，别按 double 转一道（否则 16 位数会变科学计数）
        sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
    }

    private static void Indent(StringBuilder sb, int depth)
    {
        sb.Append(' ', depth * 3);
    }

    private static string Escape(string s)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
