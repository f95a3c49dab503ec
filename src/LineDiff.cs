using System;

namespace ZalvaVex
{
    /// <summary>두 글의 줄 맞추기 — 가장 긴 공통 부분열(LCS)로 같은 줄끼리 짝짓는다.</summary>
    internal static class LineDiff
    {
        /// <summary>
        /// For each old line, the index of the new line it is matched with, or -1.
        /// The common head and tail are matched first, so only the changed middle goes through
        /// the LCS table: a 6,000-line text with one changed line builds a 1×1 table.
        /// </summary>
        static int[] Match(string[] a, string[] b)
        {
            int[] m = new int[a.Length];
            for (int i = 0; i < m.Length; i++) m[i] = -1;
            int head = 0;
            while (head < a.Length && head < b.Length && a[head] == b[head]) { m[head] = head; head++; }
            int tail = 0;
            while (tail < a.Length - head && tail < b.Length - head && a[a.Length - 1 - tail] == b[b.Length - 1 - tail])
            {
                m[a.Length - 1 - tail] = b.Length - 1 - tail;
                tail++;
            }
            int n = a.Length - head - tail, k = b.Length - head - tail;
            if (n == 0 || k == 0) return m;
            // len[i, j] = LCS length of a[head+i..] and b[head+j..] in the middle part.
            int[,] len = new int[n + 1, k + 1];
            for (int i = n - 1; i >= 0; i--)
                for (int j = k - 1; j >= 0; j--)
                    len[i, j] = a[head + i] == b[head + j] ? len[i + 1, j + 1] + 1 : Math.Max(len[i + 1, j], len[i, j + 1]);
            for (int i = 0, j = 0; i < n && j < k; )
            {
                if (a[head + i] == b[head + j]) { m[head + i] = head + j; i++; j++; }
                else if (len[i + 1, j] >= len[i, j + 1]) i++;
                else j++;
            }
            return m;
        }

        /// <summary>바뀐 줄 표시 — (이전 글에만 있는 줄, 새 글에만 있는 줄).</summary>
        public static (bool[] oldOnly, bool[] newOnly) Mark(string[] a, string[] b)
        {
            int[] m = Match(a, b);
            bool[] oldOnly = new bool[a.Length], newOnly = new bool[b.Length];
            for (int j = 0; j < b.Length; j++) newOnly[j] = true;
            for (int i = 0; i < a.Length; i++)
            {
                if (m[i] < 0) oldOnly[i] = true;
                else newOnly[m[i]] = false;
            }
            return (oldOnly, newOnly);
        }

        /// <summary>
        /// 새 글의 줄마다 짝이 되는 이전 글의 줄. A new line with no match takes the old index of
        /// the last match before it (0 before any match), so the old pane holds still over
        /// inserted lines.
        /// </summary>
        public static int[] Align(string[] a, string[] b)
        {
            int[] m = Match(a, b);
            int[] map = new int[b.Length];
            for (int j = 0; j < b.Length; j++) map[j] = -1;
            for (int i = 0; i < a.Length; i++) if (m[i] >= 0) map[m[i]] = i;
            int last = 0;
            for (int j = 0; j < b.Length; j++)
            {
                if (map[j] >= 0) last = map[j];
                else map[j] = last;
            }
            return map;
        }
    }
}
