using System;

namespace ZalvaVex
{
    /// <summary>
    /// 편집창과 무관한 순수 텍스트 함수(테스트하기 쉽다).
    /// 제목, 글자 수, 숫자 형식, 줄 계산, 들여쓰기, 찾기/바꾸기, 파일 이름.
    /// </summary>
    internal static class TextOps
    {
        public const string NoTitle = "(제목 없음)";

        /// <summary>첫 줄을 제목으로 쓴다. 비어 있으면 "(제목 없음)".</summary>
        public static string TitleOf(string text)
        {
            if (string.IsNullOrEmpty(text)) { return NoTitle; }
            int nl = text.IndexOf('\n');
            // Trim removes a trailing '\r' from CRLF text and surrounding spaces, so a blank first
            // line gives NoTitle.
            string first = (nl < 0 ? text : text.Substring(0, nl)).Trim();
            return first.Length == 0 ? NoTitle : first;
        }

        /// <summary>본문 시작 위치(첫 줄 제목 다음). 줄바꿈이 없으면 글 끝.</summary>
        public static int BodyStart(string text)
        {
            if (string.IsNullOrEmpty(text)) { return 0; }
            int nl = text.IndexOf('\n');
            // Example: "Title\nBody" gives 6. Text without a newline is all title, so its body
            // counts are 0.
            return nl < 0 ? text.Length : nl + 1;
        }

        /// <summary>
        /// 글자 수(공백 포함, 공백 제외). 첫 줄 제목은 빼고 센다.
        /// 줄바꿈(\n, \r)은 세지 않고, 서로게이트 쌍은 한 글자로 센다.
        /// </summary>
        public static (int total, int nospace) Count(string text)
        {
            if (string.IsNullOrEmpty(text)) { return (0, 0); }
            int with = 0, without = 0;
            for (int i = BodyStart(text); i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n' || c == '\r') { continue; }
                // An emoji stored as a surrogate pair counts as 1. A lone surrogate counts as 1
                // each.
                if (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(text[i - 1])) { continue; }   // 서로게이트 쌍의 뒤쪽은 세지 않는다.
                with++;
                // char.IsWhiteSpace also covers tabs and the full-width space U+3000, so those
                // count only toward with.
                if (!char.IsWhiteSpace(c)) { without++; }
            }
            return (with, without);
        }

        /// <summary>1,234 형식.</summary>
        public static string N(int n) => n.ToString("#,0");

        // ── 자동 들여쓰기 ──
        /// <summary>pos 위치가 몇째 줄인지(0부터).</summary>
        public static int LineOf(string text, int pos)
        {
            int n = 0;
            // A pos past the end is clamped to the text length.
            for (int i = 0; i < pos && i < text.Length; i++) { if (text[i] == '\n') { n++; } }
            return n;
        }
        /// <summary>line째 줄(0부터)의 첫 위치. 그런 줄이 없으면 글 끝.</summary>
        public static int LineStart(string text, int line)
        {
            if (line <= 0) { return 0; }
            int n = 0;
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n') { if (++n == line) { return i + 1; } }
            return text.Length;
        }
        /// <summary>줄 목록('\n'으로 나눔). null은 빈 글로 본다.</summary>
        public static string[] Lines(string text) => (text ?? "").Split('\n');

        private static bool IsIndentChar(char c) =>
            c == ' ' || c == '\u3000' || c == '\t';   // 반각 공백/전각 공백/탭

        /// <summary>firstLine~lastLine 줄(첫 줄 제목은 제외)에 반각 공백 하나를 넣거나(add=true) 맨 앞 들여쓰기 문자 하나를 뺀다(false). 빈 줄은 건너뛴다.</summary>
        public static string Indent(string text, int firstLine, int lastLine, bool add, out int changed)
        {
            var ls = Lines(text);
            changed = 0;
            if (firstLine < 1) { firstLine = 1; }
            // If firstLine ends up after lastLine, nothing changes and changed stays 0.
            if (lastLine >= ls.Length) { lastLine = ls.Length - 1; }
            for (int i = firstLine; i <= lastLine; i++)
            {
                string l = ls[i];
                // Lines holding only whitespace also count as blank.
                if (l.Trim().Length == 0) { continue; }                       // 빈 줄은 제외
                if (add) { ls[i] = " " + l; changed++; }
                else if (l.Length > 0 && IsIndentChar(l[0])) { ls[i] = l.Substring(1); changed++; }
            }
            // Splitting and joining on '\n' alone keeps any '\r' at line ends, so text with
            // changed=0 comes back identical.
            return string.Join("\n", ls);
        }

        /// <summary>
        /// Enter로 넣을 글. 자동 들여쓰기가 켜져 있고 caretLine이 0 이상이면 새 줄을 반각 공백으로 시작한다.
        /// </summary>
        public static string EnterText(bool autoIndent, int caretLine)
        {
            if (!autoIndent) { return "\n"; }
            bool onIndent = caretLine >= 0;
            return onIndent ? "\n " : "\n";
        }

        /// <summary>max 글자로 줄이고 넘치면 "…"을 붙인다.</summary>
        public static string Short(string s, int max)
        {
            if (s == null) { return ""; }
            // At least one character is kept. Example: ("abcdef", 4) gives "abc…" and ("abc", 0)
            // gives "a…".
            return s.Length <= max ? s : s.Substring(0, Math.Max(1, max - 1)) + "…";
        }

        // ── 찾기/바꾸기 ────────────
        /// <summary>what을 찾는다(대소문자 구분 여부 선택). 끝에 닿으면 반대쪽 끝부터 다시 찾는다. 없으면 -1.</summary>
        public static int Find(string text, string what, int from, bool down, bool matchCase)
        {
            if (string.IsNullOrEmpty(what) || string.IsNullOrEmpty(text)) { return -1; }
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (down)
            {
                if (from < 0) { from = 0; }
                // A from past the end skips the forward pass and wraps straight to the start.
                int i = from <= text.Length ? text.IndexOf(what, from, cmp) : -1;
                return i >= 0 ? i : text.IndexOf(what, 0, cmp);
            }
            // LastIndexOf only returns matches that end at or before start. A match beginning at
            // the current selection start is therefore skipped.
            int start = Math.Min(text.Length - 1, from - 1);
            int j = start >= 0 ? text.LastIndexOf(what, start, cmp) : -1;
            // Wraps around to the last match in the whole text.
            return j >= 0 ? j : text.LastIndexOf(what, cmp);
        }
        /// <summary>모두 바꾼 글. count는 바꾼 곳 수.</summary>
        public static string ReplaceAll(string text, string what, string with, bool matchCase, out int count)
        {
            count = 0;
            // The empty check also keeps the loop finite, since IndexOf of "" always matches at
            // at.
            if (string.IsNullOrEmpty(what)) { return text; }
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var sb = new System.Text.StringBuilder();
            int at = 0;
            while (true)
            {
                int hit = text.IndexOf(what, at, cmp);
                if (hit < 0) { break; }
                sb.Append(text, at, hit - at).Append(with);
                // Scanning resumes after the match, so hits never overlap and inserted text is
                // never rescanned. For example, "aaa" with "aa" gives count 1.
                at = hit + what.Length;
                count++;
            }
            sb.Append(text, at, text.Length - at);
            return sb.ToString();
        }

        /// <summary>
        /// 파일 이름으로 쓸 수 없는 문자(Path.GetInvalidFileNameChars)를 '_'로 바꾸고 앞뒤 공백과 끝의 점을 뗀다.
        /// 남는 글이 없으면 "새 작품".
        /// </summary>
        public static string SafeName(string s)
        {
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder();
            string trimmed = (s ?? "").Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            // Trim runs again, then trailing dots are removed. Example: "  a/b. " becomes "a_b".
            string r = sb.ToString().Trim().TrimEnd('.');
            return r.Length == 0 ? "새 작품" : r;
        }
    }
}
