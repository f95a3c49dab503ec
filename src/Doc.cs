/*
 * Keeps one piece of writing in a Work: its text, its path under the work folder, and a numbered
 * history of saved copies. The copies are stored as rNNNN.txt files with a revs.json index in
 * .revs/<Id>. Saving writes the main file and the current rev file, updates the matching RevInfo
 * and rewrites the index. Remember stores the file's write time and length so that ChangedOnDisk
 * can spot outside edits. The Sealed flag decides whether the next edit opens a new number:
 * BeginEdit, RevertTo and TakeExternal move Rev past the highest number in Revs before saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalvaVex
{
    internal class Doc
    {
        public Work Work;
        public Node Node;
        public string Id;                     // 글·폴더 파일의 안정된 ID
        public string File;                   // 작업 폴더 기준 상대 경로
        public int Goal;                      // 글별 목표 글자 수 (0=글묶음 목표 따름)
        public DateTime SeenTime; public long SeenLength = -1;   // 밖에서 바뀌었는지 알 글
        public string JsonTitle = null;       // 글.json에 마지막으로 적은 제목
        public int JsonRev = -1;              // …적을 때의 rev 번호
        /// <summary>
        /// JsonRev starts at -1 and Rev at 1, so a new Doc reports true until both fields are
        /// recorded.
        /// </summary>
        public bool NeedsJson { get { return JsonRev != Rev || JsonTitle != Title; } }

        public string Text = "";
        public int Rev = 1;        // 지금 고치는 번호
        public bool Sealed = true; // 거두어 본 글 — 고치려면 한 번 열어야
        public List<RevInfo> Revs = new List<RevInfo>();

        public string FullPath { get { return System.IO.Path.Combine(Work.Dir, File); } }
        public string RevDir { get { return System.IO.Path.Combine(Work.Dir, ".revs", Id); } }
        public string Title { get { return TextOps.TitleOf(Text); } }
        public int CharsWithSpaces { get { return TextOps.Count(Text).total; } }
        /// <summary>
        /// A Goal of zero or less falls back to the Work's goal.
        /// </summary>
        public int EffectiveGoal { get { return Goal > 0 ? Goal : Work.Goal; } }

        /// <summary>원고 묶음 안(보관함이 아닌)의 글.</summary>
        public bool IsManuscript { get { return Work.IsInManuscript(Node); } }

        // 편집기(WinForms)는 줄을 \n으로 여니 읽을 때 \r\n도 \r도 \n으로 바꾼다 — 디스크에는 늘 CRLF
        public static string ToFile(string t) { return t.Replace("\r\n", "\n").Replace("\n", "\r\n"); }
        /// <summary>
        /// CRLF is replaced first so that a pair becomes one \n, not two, and a lone \r then
        /// becomes \n: "a\r\nb\rc" gives "a\nb\nc". ToFile normalises first in the same way, so
        /// existing CRLF is not doubled.
        /// </summary>
        public static string FromFile(string t) { return t.Replace("\r\n", "\n").Replace('\r', '\n'); }

        /* ------- 다시 본 자리 ------------------------------------------ */

        public string RevPath(int n)
        {
            // Rev 7 maps to r0007.txt; numbers above 9999 just get more digits.
            return System.IO.Path.Combine(RevDir, "r" + n.ToString("0000") + ".txt");
        }

        public string ReadRev(int n)
        {
            // Returns null on any read failure, and callers treat null as unreadable.
            try { return FromFile(System.IO.File.ReadAllText(RevPath(n), Encoding.UTF8)); }
            catch { return null; }
        }

        public RevInfo RevInfoOf(int n) { return Revs.FirstOrDefault(r => r.N == n); }

        /// <summary>고칠 채비 — 거두어 본 글이면 다음 번호가 열린다.</summary>
        public bool BeginEdit()
        {
            if (!Sealed) return false;
            // Rev 3 with a highest saved number of 5 gives Rev 6. An already open Doc returns
            // false and keeps its number.
            Rev = Math.Max(Rev, Revs.Count == 0 ? 0 : Revs.Max(r => r.N)) + 1;
            Sealed = false;
            return true;
        }

        /// <summary>지금 번호로 적기 — 파일과 다시 본 자리를 함께.</summary>
        public void Save(string text, string note = null)
        {
            Text = text;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FullPath));
            System.IO.Directory.CreateDirectory(RevDir);
            string disk = ToFile(text);
            Work.WriteAtomic(FullPath, disk);
            // While unsealed, each save overwrites the same rev file, so only the latest text at
            // that number survives.
            Work.WriteAtomic(RevPath(Rev), disk);
            var r = RevInfoOf(Rev);
            // Sorting keeps Revs in order of N after an append.
            if (r == null) { r = new RevInfo { N = Rev }; Revs.Add(r); Revs.Sort((a, b) => a.N.CompareTo(b.N)); }
            r.Time = Work.Now();
            r.Chars = TextOps.Count(text).total;
            // A null note keeps whatever note the entry already had.
            if (note != null) r.Note = note;
            SaveRevs();
            // Remember runs after the write so that this save is not later seen as an outside
            // change.
            Remember();
        }

        /// <summary>글을 파일에만 적는다 — rev·revs.json은 안 건드린다.</summary>
        public void SaveFileOnly(string text)
        {
            Text = text;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FullPath));
            // The rev history and the index stay exactly as they were.
            Work.WriteAtomic(FullPath, ToFile(text));
            Remember();
        }

        /* 지운다 — 되살림통 앞으로. 뒤 번호는 메운다 ------------------- */

        public void DeleteRev(int n)
        {
            // The current rev cannot be removed, and an unlisted number throws IOException.
            if (n == Rev) throw new InvalidOperationException("지금 rev는 지울 수 없습니다");
            var r = RevInfoOf(n);
            if (r == null) throw new IOException("rev " + n + "이 목록에 없습니다");
            string f = RevPath(n);
            if (System.IO.File.Exists(f))
            {
                // The file is renamed to a free name built from the title and the number, then
                // handed to Recycle.Send.
                string dest = Recycle.FreeName(RevDir, TextOps.SafeName(Title) + "_rev" + n, ".txt");
                System.IO.File.Move(f, dest);
                Recycle.Send(dest);
            }
            Revs.Remove(r);
            // 그 뒤 번호들을 한 칸씩 당긴다 — 순서대로 가지 않으면 덮어쓴다
            foreach (var x in Revs.Where(x => x.N > n).OrderBy(x => x.N).ToList())
            {
                // Ascending order matters: deleting 2 from 1..4 moves 3 to 2 and then 4 to 3,
                // while descending order would move 4 onto 3 first. A file already at the target
                // is deleted before the move.
                string from = RevPath(x.N);
                x.N--;
                string to = RevPath(x.N);
                if (System.IO.File.Exists(from))
                {
                    if (System.IO.File.Exists(to)) System.IO.File.Delete(to);
                    System.IO.File.Move(from, to);
                }
            }
            // 메모에 적힌 번호도 따라간다 — '지운 rev로 되돌림'은 남은 글이 없어 가리킬 곳이 사라진다
            foreach (var x in Revs)
                x.Note = Regex.Replace(x.Note ?? "", @"rev (\d+)로 되돌림",
                    m => { int k = int.Parse(m.Groups[1].Value);
                           // With n = 2, "rev 2로 되돌림" becomes "지운 rev로 되돌림", "rev 5로 되돌림" becomes
                           // "rev 4로 되돌림", and "rev 1" is unchanged. Null notes come out as "".
                           return k == n ? "지운 rev로 되돌림" : k > n ? "rev " + (k - 1) + "로 되돌림" : m.Value; });
            // Rev shifts down with its renamed file when it lies above the deleted number.
            if (Rev > n) Rev--;
            SaveRevs();
        }

        /// <summary>지금 번호의 rev 파일에만 '그대로' 적는다(메모 '고치던 글(바깥 수정 전)').
        /// 본 파일은 건드리지 않고 BeginEdit도 부르지 않는다.</summary>
        public void SaveRevOnly(string text)
        {
            // The fixed note replaces any earlier one. SeenTime is not refreshed, so ChangedOnDisk
            // keeps reporting the outside change.
            System.IO.Directory.CreateDirectory(RevDir);
            Work.WriteAtomic(RevPath(Rev), ToFile(text));
            var r = RevInfoOf(Rev);
            if (r == null) { r = new RevInfo { N = Rev }; Revs.Add(r); Revs.Sort((a, b) => a.N.CompareTo(b.N)); }
            r.Time = Work.Now();
            r.Chars = TextOps.Count(text).total;
            r.Note = "고치던 글(바깥 수정 전)";
            SaveRevs();
        }

        public void Remember()
        {
            // On failure the previous SeenTime and SeenLength stay.
            try { var fi = new FileInfo(FullPath); SeenTime = fi.LastWriteTimeUtc; SeenLength = fi.Length; }
            catch { }
        }

        public bool ChangedOnDisk()
        {
            try
            {
                var fi = new FileInfo(FullPath);
                // A missing file or an error gives false. SeenLength starts at -1, so any existing
                // file counts as changed until Remember runs.
                return fi.Exists && (fi.LastWriteTimeUtc != SeenTime || fi.Length != SeenLength);
            }
            catch { return false; }
        }

        /// <summary>글을 거두어 본 것으로 둔다.</summary>
        public void Seal() { Sealed = true; }

        /// <summary>바깥에서 바뀐 글을 새 저장본으로 — 시각이 주어지면 그 시각까지 적어 준다.</summary>
        public void TakeExternal(string text, string note, DateTime? time = null)
        {
            // With an empty Revs this is just Rev + 1; otherwise it is max(Rev, highest N) + 1.
            // Unlike BeginEdit, it advances even when the Doc is unsealed, and it reseals after
            // Save so the next edit opens yet another number.
            Rev = (Revs.Count == 0 ? Rev : Math.Max(Rev, Revs.Max(r => r.N))) + 1;
            Sealed = false;
            Save(text, note);
            Sealed = true;
            var r = RevInfoOf(Rev);
            // The given time replaces the one Save stamped, so the index is written again.
            if (time.HasValue && r != null) { r.Time = time.Value; SaveRevs(); }
        }

        public DateTime FileTime()
        {
            // Returns local time, unlike Remember's UTC, and Work.Now when the file can't be read.
            try { return new FileInfo(FullPath).LastWriteTime; }
            catch { return Work.Now(); }
        }

        /// <summary>rev n으로 되돌림 — 옛 글을 새 번호의 저장본으로 가져온다.</summary>
        public void RevertTo(int n)
        {
            // The read happens before Rev changes, so a failed read leaves the state untouched.
            string t = ReadRev(n);
            if (t == null) throw new IOException("rev " + n + " 파일을 읽을 수 없습니다");
            Rev = Math.Max(Rev, Revs.Count == 0 ? 0 : Revs.Max(r => r.N)) + 1;
            Sealed = false;
            // This note is the form that DeleteRev's pattern renumbers.
            Save(t, "rev " + n + "로 되돌림");
        }

        private void SaveRevs()
        {
            var arr = Revs.Select(r => (object)new Dictionary<string, object> {
                // The format has second precision and matches what LoadRevs parses, so sub-second
                // parts are lost on reload.
                ["n"] = r.N, ["time"] = r.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["chars"] = r.Chars, ["note"] = r.Note ?? ""
            }).ToList();
            Work.WriteAtomic(System.IO.Path.Combine(RevDir, "revs.json"), MiniJson.Write(arr));
        }

        public void LoadRevs()
        {
            // Index errors are swallowed. An unparsable time leaves DateTime.MinValue, and a
            // missing "n" becomes 0.
            Revs.Clear();
            try
            {
                string jp = System.IO.Path.Combine(RevDir, "revs.json");
                if (System.IO.File.Exists(jp))
                {
                    var arr = MiniJson.Parse(System.IO.File.ReadAllText(jp, Encoding.UTF8)) as List<object>;
                    if (arr != null) foreach (var o in arr.OfType<Dictionary<string, object>>())
                    {
                        DateTime tm; DateTime.TryParseExact(MiniJson.S(o, "time", ""), "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out tm);
                        Revs.Add(new RevInfo { N = MiniJson.I(o, "n", 0), Time = tm, Chars = MiniJson.I(o, "chars", 0), Note = MiniJson.S(o, "note", "") });
                    }
                }
            }
            catch { }
            // 파일은 있는데 목록에 없는 번호 — 직접 옮겼거나 json이 낡음
            try
            {
                if (System.IO.Directory.Exists(RevDir))
                    foreach (var f in System.IO.Directory.GetFiles(RevDir, "r*.txt"))
                    {
                        string nm = System.IO.Path.GetFileNameWithoutExtension(f);
                        int n;
                        // "r0012" gives 12. Numbers already listed are skipped, and recovered
                        // entries take the file's write time and a fresh character count.
                        if (nm.Length > 1 && int.TryParse(nm.Substring(1), out n) && RevInfoOf(n) == null)
                        {
                            string t = ReadRev(n) ?? "";
                            Revs.Add(new RevInfo { N = n, Time = System.IO.File.GetLastWriteTime(f), Chars = TextOps.Count(t).total });
                        }
                    }
            }
            catch { }
            // Recovered entries were appended, so the list is sorted again.
            Revs.Sort((a, b) => a.N.CompareTo(b.N));
        }
    }
}
