using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalvaVex
{
    /// <summary>
    /// 작은 JSON 읽기·쓰기. 객체는 Dictionary&lt;string, object&gt;, 배열은 List&lt;object&gt;,
    /// 정수는 int(넘치면 long), 그 밖의 수는 double, 그리고 string·bool·null.
    /// </summary>
    internal static class MiniJson
    {
        // ---- 읽기 ----

        /// <summary>
        /// Malformed text, or anything but white space after the value, throws FormatException.
        /// </summary>
        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            Skip(text, ref i);
            if (i < text.Length) throw Bad(i, "값 뒤에 남은 글");
            return v;
        }

        static FormatException Bad(int at, string what) { return new FormatException("JSON " + at + "번째 글자: " + what); }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Bad(i, "값이 없음");
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return o; }
                for (; ; )
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i, "키는 문자열이어야 함");
                    string k = Str(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i, "':' 없음");
                    i++;
                    o[k] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    throw Bad(i, "',' 또는 '}' 없음");
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                for (; ; )
                {
                    a.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    throw Bad(i, "',' 또는 ']' 없음");
                }
            }
            if (c == '"') return Str(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            if (c == '-' || (c >= '0' && c <= '9')) return Num(s, ref i);
            throw Bad(i, "알 수 없는 글자 '" + c + "'");
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static string Str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;   // 여는 따옴표
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c < ' ') throw Bad(i - 1, "문자열 안의 제어 문자");
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int u;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u))
                            throw Bad(i, "잘못된 \\u");
                        sb.Append((char)u); i += 4; break;
                    default: throw Bad(i - 1, "잘못된 이스케이프 \\" + e);
                }
            }
            throw Bad(i, "문자열이 닫히지 않음");
        }

        static object Num(string s, ref int i)
        {
            int start = i;
            bool whole = true;
            if (s[i] == '-') i++;
            int digits = i;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            if (i == digits) throw Bad(start, "수 모양이 아님");
            if (i < s.Length && s[i] == '.')
            {
                whole = false; i++;
                int f = i;
                while (i < s.Length && char.IsDigit(s[i])) i++;
                if (i == f) throw Bad(start, "소수점 뒤에 숫자 없음");
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                whole = false; i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int f = i;
                while (i < s.Length && char.IsDigit(s[i])) i++;
                if (i == f) throw Bad(start, "지수에 숫자 없음");
            }
            string t = s.Substring(start, i - start);
            if (whole)
            {
                int n; long l;
                if (int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
                if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            }
            return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // ---- 꺼내기 (o가 null이거나 키가 없으면 기본값) ----

        static object Get(Dictionary<string, object> o, string key)
        {
            object v = null;
            if (o != null) o.TryGetValue(key, out v);
            return v;
        }

        public static string S(Dictionary<string, object> o, string key, string def = null)
        {
            object v = Get(o, key);
            if (v == null) return def;
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int I(Dictionary<string, object> o, string key, int def)
        {
            object v = Get(o, key);
            if (v is int || v is long || v is double)
                try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch (OverflowException) { }
            return def;
        }

        public static bool B(Dictionary<string, object> o, string key, bool def)
        {
            return Get(o, key) is bool b ? b : def;
        }

        /// <summary>A missing key, or a value that is not an array, gives an empty list.</summary>
        public static List<object> L(Dictionary<string, object> o, string key)
        {
            return Get(o, key) as List<object> ?? new List<object>();
        }

        // ---- 쓰기 ----

        /// <summary>들여 쓴 여러 줄 — work.json, revs.json 모양 (<c>"key": value</c>).</summary>
        public static string Write(object v)
        {
            var sb = new StringBuilder();
            Put(sb, v, 0, false);
            return sb.Append("\r\n").ToString();
        }

        /// <summary>한 줄 — JSON-RPC 한 통. 줄바꿈은 모두 \n 따위로 적힌다.</summary>
        public static string WriteLine(object v)
        {
            var sb = new StringBuilder();
            Put(sb, v, 0, true);
            return sb.ToString();
        }

        /// <summary>
        /// With line set, all on one line with no spaces; otherwise two spaces an indent level.
        /// </summary>
        static void Put(StringBuilder sb, object v, int depth, bool line)
        {
            switch (v)
            {
                case null: sb.Append("null"); return;
                case string s: Quote(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case IDictionary map:
                {
                    if (map.Count == 0) { sb.Append("{}"); return; }
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry e in map)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Break(sb, depth + 1, line);
                        Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                        sb.Append(line ? ":" : ": ");
                        Put(sb, e.Value, depth + 1, line);
                    }
                    Break(sb, depth, line);
                    sb.Append('}');
                    return;
                }
                case IEnumerable list:
                {
                    sb.Append('[');
                    bool first = true;
                    foreach (object x in list)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Break(sb, depth + 1, line);
                        Put(sb, x, depth + 1, line);
                    }
                    if (!first) Break(sb, depth, line);
                    sb.Append(']');
                    return;
                }
                case IFormattable n: sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); return;
                default: Quote(sb, v.ToString()); return;
            }
        }

        static void Break(StringBuilder sb, int depth, bool line)
        {
            if (line) return;
            sb.Append("\r\n").Append(' ', depth * 2);
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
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
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
