/*
 * Keeps one open work in memory: three root folders (material, manuscript, trash) whose doc nodes
 * point at text files under Dir, plus title, goal and an id counter, all saved to work.json. Load
 * turns work.json into nodes, reads each doc's file and its revisions, then, unless read-only,
 * takes in .txt files on disk that the tree does not list yet. Tree edits such as AddDoc, Move and
 * ToTrash change nodes in place and leave saving to the caller. SaveJson writes the whole tree
 * through a temp file and records its write time, which JsonChangedOnDisk and ReloadTreeIfChanged
 * compare against. The take methods turn outside edits into revisions through Doc.TakeExternal,
 * save work.json when anything was taken, and leave messages in Notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>
    /// 열어 둔 작품. 트리와 목표치는 work.json에 두고, 글은 트리가 가리키는 작품 폴더의 파일에 둔다.
    /// work.json은 임시 파일에 적은 뒤 바꿔치워 저장한다.
    /// </summary>
    class Work
    {
        /// <summary>
        /// Folder names under Dir; AdoptFile, Restore and TakeInbox compare the first part of a
        /// relative path against these, ignoring case.
        /// </summary>
        public const string ManuscriptDir = "원고";
        public const string MaterialDir = "자료";
        public const string InboxDir = "받을 판";
        public const string InboxLogName = "처리 기록.txt";
        /// <summary>
        /// Root folder of the work; doc File values are paths relative to it, as AdoptNewFiles cuts
        /// Dir off each path it finds.
        /// </summary>
        public string Dir;
        public string JsonPath { get { return Path.Combine(Dir, "work.json"); } }

        public string Title = "새 작품";
        public int Goal = 5500;
        /// <summary>
        /// Counter behind NewId; it only grows, and ReloadTreeIfChanged keeps the larger of the two
        /// values.
        /// </summary>
        public int NextId = 1;
        /// <summary>
        /// The three roots have fixed ids and are never written as nodes themselves; SaveJson
        /// stores only their children.
        /// </summary>
        public Node Material = new Node { Kind = NodeKind.Folder, Id = "material", Name = "자료" };
        public Node Manuscript = new Node { Kind = NodeKind.Folder, Id = "manuscript", Name = "원고" };
        public Node Trash = new Node { Kind = NodeKind.Folder, Id = "trash", Name = "휴지통", Open = false };
        /// <summary>
        /// Messages added by the adopt, take and trash methods; nothing here clears the list.
        /// </summary>
        public readonly List<string> Notices = new List<string>();
        /// <summary>
        /// UTC write time of work.json as last read or written here.
        /// </summary>
        public DateTime SeenJsonTime;
        /// <summary>
        /// Fixed folders kept directly under Material in this order; EnsureGroups creates missing
        /// ones with id "g_" plus the name.
        /// </summary>
        public static readonly string[] Groups = { "설정", "인물", "복선", "메모" };
        /// <summary>
        /// Only the inbox log stamp reads this clock; it is static so it can be replaced.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.Now;

        public IEnumerable<Doc> AllDocs()
        {
            // Lazy, so callers that change docs or the tree while walking take a ToList copy
            // first.
            return All(Material).Concat(All(Manuscript)).Concat(All(Trash)).Where(n => n.IsDoc).Select(n => n.Doc);
        }
        /// <summary>
        /// Depth-first, parent before its children, root excluded: a root holding folder A, which
        /// holds docs x then y, yields A, x, y.
        /// </summary>
        public static IEnumerable<Node> All(Node n)
        {
            foreach (var c in n.Children)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }
        public bool IsInManuscript(Node n)
        {
            // Walks Parent links upward; a node with a null Parent outside the manuscript reaches
            // null and gives false.
            for (var x = n; x != null; x = x.Parent) if (x == Manuscript) return true;
            return false;
        }

        /// <summary>휴지통을 비움 — 글 파일과 이전 버전 폴더를 OS 휴지통으로 보낸다.</summary>
        public int EmptyTrash()
        {
            // Counts docs whose steps did not throw, including docs with neither a file nor a
            // revision folder on disk.
            int n = 0;
            // Copied so the tree can be cleared below while the loop's results stay.
            foreach (var node in All(Trash).Where(x => x.IsDoc).ToList())
            {
                var d = node.Doc;
                try
                {
                    var name = TextOps.SafeName(d.Title);
                    if (File.Exists(d.FullPath))
                    {
                        // The file is first renamed to a free name built from the title in its own
                        // folder, then that renamed path is sent.
                        var dest = Recycle.FreeName(Path.GetDirectoryName(d.FullPath), name, ".txt");
                        File.Move(d.FullPath, dest);
                        Recycle.Send(dest);
                    }
                    if (Directory.Exists(d.RevDir))
                    {
                        // Same for the revision folder, with "_이전버전" added to the title and no
                        // extension.
                        var dest = Recycle.FreeName(Path.GetDirectoryName(d.RevDir), name + "_이전버전", "");
                        Directory.Move(d.RevDir, dest);
                        Recycle.Send(dest);
                    }
                    n++;
                }
                catch (Exception ex) { Notices.Add("'" + d.Title + "' 지우지 못함: " + ex.Message); }
            }
            // Cleared whatever happened above, so a doc that threw leaves the tree while its files
            // stay where they were.
            Trash.Children.Clear();
            return n;
        }
        public bool IsInTrash(Node n)
        {
            for (var x = n; x != null; x = x.Parent) if (x == Trash) return true;
            return false;
        }

        public Node Group(string name)
        {
            // Null when the group is missing; Create and Load run EnsureGroups so all four exist
            // after them.
            return Material.Children.FirstOrDefault(c => c.Fixed && c.Name == name);
        }
        public string NewId(string prefix)
        {
            string id;
            // Prefix plus a four-digit number: prefix "d" with NextId 7 gives "d0007" and leaves
            // NextId at 8; past 9999 the number just gets wider. Ids already used anywhere in the
            // tree are skipped, each try still raising NextId.
            do { id = prefix + (NextId++).ToString("0000"); }
            while (All(Material).Concat(All(Manuscript)).Concat(All(Trash)).Any(n => n.Id == id));
            return id;
        }

        // ---- 만들기 ----------------------------------------------------

        public static Work Create(string dir, string title, int goal)
        {
            // work.json is written at once, so IsWork is true for dir afterwards.
            Directory.CreateDirectory(dir);
            var w = new Work { Dir = dir, Title = title, Goal = goal };
            w.EnsureGroups();
            w.SaveJson();
            return w;
        }
        void EnsureGroups()
        {
            foreach (var g in Groups)
                if (Group(g) == null)
                    Material.Children.Add(new Node { Kind = NodeKind.Folder, Id = "g_" + g, Name = g, Fixed = true, Parent = Material });
            // Fixed groups sort by their index in Groups (0 to 3) and every other child gets 99;
            // OrderBy is stable, so other folders keep their order after the groups.
            Material.Children = Material.Children.OrderBy(c => c.Fixed ? Array.IndexOf(Groups, c.Name) : 99).ToList();
        }
        /// <summary>폴더가 작품인가 — work.json이 있는 폴더.</summary>
        public static bool IsWork(string dir)
        {
            return File.Exists(Path.Combine(dir, "work.json"));
        }

        public static Work Load(string dir, bool readOnly = false)
        {
            var w = new Work { Dir = dir };
            // The top level must be a JSON object; anything else is a FormatException.
            var root = MiniJson.Parse(File.ReadAllText(w.JsonPath, Encoding.UTF8)) as Dictionary<string, object>;
            if (root == null) throw new FormatException("work.json 모양이 다릅니다");
            // A missing title falls back to the folder name, and next_id is held at 1 or more.
            w.Title = MiniJson.S(root, "title", Path.GetFileName(dir));
            w.Goal = MiniJson.I(root, "goal", 5500);
            w.NextId = Math.Max(1, MiniJson.I(root, "next_id", 1));
            foreach (var o in MiniJson.L(root, "material")) w.ReadNode(o, w.Material);
            foreach (var o in MiniJson.L(root, "manuscript")) w.ReadNode(o, w.Manuscript);
            foreach (var o in MiniJson.L(root, "trash")) w.ReadNode(o, w.Trash);
            // Run after reading so groups absent from the json appear and read groups end up in
            // fixed order.
            w.EnsureGroups();
            // 파일에서 글을 읽고, 남아 있는 판 기록으로 같은 판이 쌓이는 일을 막는다.
            foreach (var d in w.AllDocs())
            {
                // A missing file loads as empty text instead of failing the whole load. A file
                // that is there but can't be read keeps the last rev's text and is not remembered,
                // so the change checks take it once it reads.
                bool read = true;
                // A read error gives empty text; read stays true only when the file is absent, so
                // an absent file loads as empty text and is remembered.
                try { d.Text = Doc.FromFile(File.ReadAllText(d.FullPath, Encoding.UTF8)); }
                catch { d.Text = ""; read = !File.Exists(d.FullPath); }
                d.LoadRevs();
                d.Sealed = true;
                // Rev is raised to the highest revision number on disk when the json lags behind.
                if (d.Revs.Count > 0) d.Rev = Math.Max(d.Rev, d.Revs.Max(r => r.N));
                // Newest revision's text, or revision 0 when there are none; a null result becomes
                // empty text.
                if (!read) d.Text = d.ReadRev(d.Revs.Count > 0 ? d.Revs.Max(r => r.N) : 0) ?? "";
                else d.Remember();
                d.JsonTitle = d.Title;
            }
            // Recorded after reading, so loading itself does not look like an outside change to
            // JsonChangedOnDisk.
            w.RememberJson();
            if (readOnly) return w;     // 읽기만 — 폴더를 고치지 않는다
            // Only these two steps write to the work folder.
            w.RemoveOldGuide();
            w.AdoptNewFiles();
            return w;
        }
        void ReadNode(object o, Node parent)
        {
            // Entries that are not JSON objects are skipped.
            var d = o as Dictionary<string, object>;
            if (d == null) return;
            if (MiniJson.S(d, "type", "doc") == "folder")
            {
                var name = MiniJson.S(d, "name", "폴더");
                // Under Material a group name reuses the group if one already exists, so a
                // repeated group entry merges into one folder.
                var existing = parent == Material && Groups.Contains(name) ? Group(name) : null;
                var f = existing ?? new Node
                {
                    Kind = NodeKind.Folder, Id = MiniJson.S(d, "id", NewId("f")),
                    Name = name, Parent = parent, Fixed = parent == Material && Groups.Contains(name)
                };
                // Fixed groups always get "g_" plus their name, whatever id the json held.
                if (f.Fixed) f.Id = "g_" + name;
                if (existing == null) parent.Children.Add(f);
                // Folders without "open" load as open.
                f.Open = MiniJson.B(d, "open", true);
                foreach (var c in MiniJson.L(d, "children")) ReadNode(c, f);
            }
            else
            {
                var file = MiniJson.S(d, "file", null);
                if (string.IsNullOrEmpty(file)) return;
                file = file.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                // Rooted paths and paths containing ".." are dropped silently, so every doc file
                // stays under Dir.
                if (Path.IsPathRooted(file) || file.Contains("..")) return;
                var id = MiniJson.S(d, "id", null) ?? NewId("d");
                var node = new Node { Kind = NodeKind.Doc, Id = id, Parent = parent };
                node.Doc = new Doc
                {
                    Work = this, Node = node, Id = id, File = file,
                    Rev = Math.Max(0, MiniJson.I(d, "rev", 1)),
                    Goal = MiniJson.I(d, "goal", 0)
                };
                // JsonRev starts equal to the rev just read from the json.
                node.Doc.JsonRev = node.Doc.Rev;
                parent.Children.Add(node);
            }
        }

        // ---- 저장 ------------------------------------------------------

        object WriteNode(Node n)
        {
            // 트리 스냅샷에 적은 판과 제목을 기억해 둔다.
            if (n.IsDoc) { n.Doc.JsonRev = n.Doc.Rev; n.Doc.JsonTitle = n.Doc.Title; }
            // Stored with forward slashes; ReadNode turns either slash back into the platform
            // separator.
            if (n.IsDoc)
                return new Dictionary<string, object>
                {
                    { "type", "doc" }, { "id", n.Id }, { "title", n.Doc.Title },
                    { "file", n.Doc.File.Replace('\\', '/') }, { "rev", n.Doc.Rev }, { "goal", n.Doc.Goal }
                };
            // Folders write their children recursively through the same method.
            return new Dictionary<string, object>
            {
                { "type", "folder" }, { "id", n.Id }, { "name", n.Name }, { "open", n.Open },
                { "children", n.Children.Select(WriteNode).ToList() }
            };
        }
        public void SaveJson()
        {
            var root = new Dictionary<string, object>
            {
                { "app", "ZalvaVex" }, { "format", 1 }, { "title", Title }, { "goal", Goal }, { "next_id", NextId },
                { "material", Material.Children.Select(WriteNode).ToList() },
                { "manuscript", Manuscript.Children.Select(WriteNode).ToList() },
                { "trash", Trash.Children.Select(WriteNode).ToList() }
            };
            WriteAtomic(JsonPath, MiniJson.Write(root));
            // Taken right after the write, so this save is not seen later as an outside edit.
            RememberJson();
        }
        public void RememberJson()
        {
            // On error the previous time stays.
            try { SeenJsonTime = File.GetLastWriteTimeUtc(JsonPath); } catch { }
        }
        public bool JsonChangedOnDisk()
        {
            // Any difference, earlier or later, counts as a change; a read error counts as none.
            try { return File.GetLastWriteTimeUtc(JsonPath) != SeenJsonTime; }
            catch { return false; }
        }
        public static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text goes to a file beside the target, then replaces it in one step (or is moved
            // in when the target is absent), so readers see the old or the new file whole.
            var tmp = path + ".tmp";
            // IO and access errors on tries 0 to 4 wait 80 ms and retry; the sixth failure throws
            // to the caller.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    File.WriteAllText(tmp, text, new UTF8Encoding(false));  // BOM 없음
                    if (File.Exists(path)) File.Replace(tmp, path, null, true);
                    else File.Move(tmp, path);
                    return;
                }
                catch (IOException) when (tries < 5) { System.Threading.Thread.Sleep(80); }
                catch (UnauthorizedAccessException) when (tries < 5) { System.Threading.Thread.Sleep(80); }
            }
        }

        // ---- 제자리 행위(저장은 부모가 맡는다) -------------------------

        public Doc AddDoc(Node parent, string text, int index = -1, bool asRev = false)
        {
            var id = NewId("d");
            // The file folder follows where the parent sits, e.g. id "d0012" under a manuscript
            // folder gives 원고 joined with "d0012.txt".
            var dir = IsInManuscript(parent) ? ManuscriptDir : MaterialDir;
            var node = new Node { Kind = NodeKind.Doc, Id = id, Parent = parent };
            var doc = new Doc { Work = this, Node = node, Id = id, File = Path.Combine(dir, id + ".txt"), Rev = asRev ? 1 : 0, Sealed = !asRev };
            node.Doc = doc;
            // A negative or too large index appends.
            if (index < 0 || index > parent.Children.Count) parent.Children.Add(node);
            else parent.Children.Insert(index, node);
            // With asRev the doc starts at Rev 1 and is saved with note "처음"; otherwise it stays
            // at Rev 0, sealed, and only its file is written.
            if (asRev) doc.Save(text, "처음");
            else doc.SaveFileOnly(text);
            return doc;
        }
        public Node AddFolder(Node parent, string name, int index = -1)
        {
            var node = new Node { Kind = NodeKind.Folder, Id = NewId("f"), Name = name, Parent = parent };
            // Same index rule as AddDoc.
            if (index < 0 || index > parent.Children.Count) parent.Children.Add(node);
            else parent.Children.Insert(index, node);
            return node;
        }
        public static bool IsAncestor(Node a, Node b)
        {
            // Also true when a and b are the same node.
            for (var x = b; x != null; x = x.Parent) if (x == a) return true;
            return false;
        }
        public bool Move(Node n, Node target, int index)
        {
            // Refuses fixed groups, moving onto itself or into its own subtree, and dropping onto
            // a doc.
            if (n.Fixed || n == target || IsAncestor(n, target) || target.IsDoc) return false;
            // Only the fixed groups sit directly under Material.
            if (target == Material) return false;
            var from = n.Parent;
            int old = from.Children.IndexOf(n);
            from.Children.Remove(n);
            // Removing first shifts later siblings left: for [A, B, C], moving A to index 2 lowers
            // it to 1 and yields [B, A, C].
            if (from == target && old < index) index--;
            if (index < 0 || index > target.Children.Count) index = target.Children.Count;
            target.Children.Insert(index, n);
            n.Parent = target;
            return true;
        }
        public void ToTrash(Node n)
        {
            // Fixed groups and anything already in the trash are ignored; the node moves with its
            // whole subtree, and no file is touched.
            if (n.Fixed || IsInTrash(n)) return;
            n.Parent.Children.Remove(n);
            n.Parent = Trash;
            Trash.Children.Add(n);
        }
        public void Restore(Node n)
        {
            // Only direct children of the trash can be restored.
            if (n.Parent != Trash) return;
            Trash.Children.Remove(n);
            // Folders go back to Manuscript; docs go there only when File starts with
            // ManuscriptDir, ignoring case, and otherwise to the 메모 group.
            var parent = !n.IsDoc || n.Doc.File.StartsWith(ManuscriptDir, StringComparison.OrdinalIgnoreCase) ? Manuscript : Group("메모");
            n.Parent = parent;
            parent.Children.Add(n);
        }

        // ---- 편의 --------------------------------------------------------

        /// <summary>새 이야기 제목 — N화. 원고 아래 모든 글의 숫자 중 가장 큰 것 다음.</summary>
        public string NextEpisodeTitle(Node folder)
        {
            int best = 0;
            foreach (var n in All(Manuscript).Where(x => x.IsDoc))
            {
                var t = n.Doc.Title;
                int i = t.IndexOf('화');
                // Reads the number before the first '화': titles "3화", "12화 끝" and "외전" give 12, so
                // the result is "13화".
                if (i > 0 && int.TryParse(t.Substring(0, i).Trim(), out int v)) best = Math.Max(best, v);
            }
            return (best + 1) + "화";
        }

        /// <summary>작품 폴더 안의 새 글을 찾아 트리에 넣는다 — 바깥에서 만든 글.</summary>
        public bool AdoptNewFiles()
        {
            bool any = false;
            // Relative paths of every doc in the tree, including the trash, compared without case.
            var have = new HashSet<string>(AllDocs().Select(d => d.File), StringComparer.OrdinalIgnoreCase);
            foreach (var area in new[] { ManuscriptDir, MaterialDir })
            {
                var root = Path.Combine(Dir, area);
                if (!Directory.Exists(root)) continue;
                List<string> files;
                // Ordinal sort so adoption order, and so id order, does not depend on the file
                // system listing; an unlistable area is skipped.
                try { files = Directory.GetFiles(root, "*.txt", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList(); }
                catch { continue; }
                foreach (var f in files)
                {
                    // Cuts Dir and leading separators off to match the relative form kept in
                    // Doc.File.
                    var rel = f.Substring(Dir.Length).TrimStart('\\', '/');
                    // Skips known files and names ending in ".tmp.txt".
                    if (have.Contains(rel) || rel.EndsWith(".tmp.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    // A file that can't be read yet waits for the next call.
                    string text; try { text = Doc.FromFile(File.ReadAllText(f, Encoding.UTF8)); } catch { continue; }
                    var doc = AdoptFile(rel, text, "바깥에서 새로 만듦");
                    Notices.Add("새 문서 '" + doc.Title + "'를 트리에 넣었습니다 (" + rel + ")");
                    // Added to the set so the same path is not adopted twice in one call.
                    have.Add(rel); any = true;
                }
            }
            // Saves only when something was adopted.
            if (any) SaveJson();
            return any;
        }

        /// <summary>작품 폴더 안의 파일 하나를 트리에 넣는다 — 원고/하위폴더 따라 제자리, 자료는 모음 또는 메모로.</summary>
        Doc AdoptFile(string rel, string text, string note, DateTime? time = null)
        {
            var parts = rel.Split('\\', '/');
            Node parent;
            // Under the manuscript each middle path part finds or makes a folder by name:
            // "원고/1부/3화.txt" lands in folder "1부", created if missing.
            if (string.Equals(parts[0], ManuscriptDir, StringComparison.OrdinalIgnoreCase))
            {
                parent = Manuscript;
                for (int i = 1; i < parts.Length - 1; i++)
                {
                    string name = parts[i];
                    parent = parent.Children.FirstOrDefault(c => !c.IsDoc && c.Name == name) ?? AddFolder(parent, name);
                }
            }
            else
            {
                // Other paths use the second part as a group name when there are at least three
                // parts: "자료/인물/a.txt" goes to 인물, while "자료/a.txt" or an unknown group goes to
                // 메모.
                parent = parts.Length > 2 ? (Group(parts[1]) ?? Group("메모")) : Group("메모");
            }
            string id = NewId("d");
            var node = new Node { Kind = NodeKind.Doc, Id = id, Parent = parent };
            // Starts at Rev 0; TakeExternal then records the text as a revision with the given
            // note and time.
            var d = new Doc { Work = this, Node = node, Id = id, File = rel, Rev = 0, Sealed = true };
            node.Doc = d;
            parent.Children.Add(node);
            d.TakeExternal(text, note, time);
            return d;
        }
        /// <summary>
        /// 작품이 꺼져 있는 동안 바뀐 글을 판으로 받는다. 판이 있는 글은 마지막 판과 견주고,
        /// 판이 없는 글은 work.json보다 늦게 바뀐 파일만 받는다.
        /// </summary>
        public List<Doc> TakeClosedChanges()
        {
            var done = new List<Doc>();
            DateTime jsonAt = DateTime.MinValue;
            // If work.json cannot be read the time stays at its minimum, so every doc without
            // revisions counts as changed.
            try { jsonAt = new FileInfo(JsonPath).LastWriteTimeUtc; } catch { }
            foreach (var d in AllDocs().ToList())
            {
                try
                {
                    var fi = new FileInfo(d.FullPath);
                    // A file that could not be read at load is left to the change checks.
                    if (!fi.Exists || d.SeenLength < 0) continue;
                    bool changed;
                    if (d.Revs.Count > 0)
                    {
                        // 마지막 판과 지금 글이 다르면 바뀐 것
                        var last = d.ReadRev(d.Revs.Max(r => r.N));
                        // An unreadable last revision (null) counts as no change.
                        changed = last != null && last != d.Text;
                    }
                    else
                        changed = fi.LastWriteTimeUtc > jsonAt.AddSeconds(2);   // 판이 하나도 없는 글
                    if (!changed) continue;
                    // d.Text already holds what Load read from the file; the file's local write
                    // time goes with it.
                    d.TakeExternal(d.Text, "바깥 수정(닫혀 있을 때)", fi.LastWriteTime);
                    done.Add(d);
                    Notices.Add("'" + d.Title + "'가 닫혀 있는 동안 바뀌어 rev " + d.Rev + "로 받았습니다");
                }
                catch (Exception ex) { Notices.Add("'" + d.Title + "' 닫혀 있을 때 바뀐 글 받지 못함: " + ex.Message); }
            }
            if (done.Count > 0) SaveJson();
            return done;
        }

        /// <summary>작품 폴더 안의 "받을 판" 폴더 — 바깥 프로그램이 글을 덮어쓰는 대신 판을 적어 두는 곳.</summary>
        public string InboxPath { get { return Path.Combine(Dir, InboxDir); } }

        /// <summary>파일 이름에서 앞 번호와 설명을 가른다 — "3 이야기" → (3, "이야기"), "이야기" → (번호 없음 → 맨 뒤, "이야기").</summary>
        public static (int num, string note) InboxName(string fileName)
        {
            var stem = Path.GetFileNameWithoutExtension(fileName) ?? "";
            // Leading digits, then any spaces, underscores, dots or dashes, then the note: "12_고침"
            // gives (12, "고침"). Digits too large for an int leave num at 0.
            var m = System.Text.RegularExpressions.Regex.Match(stem, @"^\s*(\d+)[\s_.\-]*(.*)$");
            if (!m.Success) return (int.MaxValue, stem.Trim());
            int.TryParse(m.Groups[1].Value, out var num);
            return (num, m.Groups[2].Value.Trim());
        }

        /// <summary>
        /// "받을 판" 비우기 — 글마다 번호가 앞선 판부터(번호가 없는 것은 뒤로) 받고, 받은 파일은 지운다.
        /// beforeTake는 판을 받기 바로 전에 불린다. minAgeMs보다 새로 적힌 파일에 닿으면 그 글의 받기를
        /// 멈춘다 — 아직 적히는 중일 수 있다.
        /// </summary>
        public List<Doc> TakeInbox(Action<Doc> beforeTake = null, int minAgeMs = 0)
        {
            var done = new List<Doc>();
            var root = InboxPath;
            if (!Directory.Exists(root)) return done;
            var log = new List<string>();
            List<string> files;
            // Searches every folder under the inbox; an unlistable inbox returns with nothing
            // done.
            try { files = Directory.GetFiles(root, "*.txt", SearchOption.AllDirectories).ToList(); }
            catch { return done; }
            // 파일 모양은 '원고(또는 자료)/…/글 이름/판.txt' — 판이 든 폴더가 받을 글
            var items = files.Select(f => new { f, rel = f.Substring(root.Length).TrimStart('\\', '/') })
                .Where(x => x.rel.Split('\\', '/').Length >= 3)
                .Where(x => { var cs = x.rel.Split('\\', '/')[0]; return string.Equals(cs, ManuscriptDir, StringComparison.OrdinalIgnoreCase) || string.Equals(cs, MaterialDir, StringComparison.OrdinalIgnoreCase); })
                .GroupBy(x => Path.GetDirectoryName(x.rel), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in items)
            {
                var target = g.Key + ".txt";
                // Both sides use backslashes and no case, so either slash matches.
                Doc doc = AllDocs().FirstOrDefault(d => string.Equals(d.File.Replace('/', '\\'), target.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase));
                // When the target file exists but is not in the tree, it is adopted first so
                // revisions attach to it.
                if (doc == null && File.Exists(Path.Combine(Dir, target)))
                {
                    AdoptNewFiles(); doc = AllDocs().FirstOrDefault(d => string.Equals(d.File.Replace('/', '\\'), target.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase));
                }
                // Lowest number first, unnumbered files (int.MaxValue) last, ties by file name.
                foreach (var x in g.OrderBy(x => InboxName(x.f).num).ThenBy(x => Path.GetFileName(x.f), StringComparer.Ordinal))
                {
                    var fi = new FileInfo(x.f);
                    // Compared in local time; break stops only this doc, and later groups still
                    // run.
                    if (minAgeMs > 0 && (DateTime.Now - fi.LastWriteTime).TotalMilliseconds < minAgeMs) break;
                    string text;
                    try { text = Doc.FromFile(File.ReadAllText(x.f, Encoding.UTF8)); }
                    catch { break; }
                    var note = InboxName(x.f).note;
                    if (note.Length == 0) note = "바깥 수정";
                    var at = fi.LastWriteTime;
                    try
                    {
                        string desc;
                        // With no doc and no file, the first revision creates the doc, and later
                        // files in the group see it.
                        if (doc == null)
                        {
                            doc = AdoptFile(target, text, note, at);
                            desc = target + " 새로 만듦 rev " + doc.Rev + " (" + note + ")";
                            if (!done.Contains(doc)) done.Add(doc);
                        }
                        else if (text == doc.Text)
                        {
                            // 지금 글과 같아 받을 것이 없다.
                            desc = target + " 앞 판과 같아 건너뜀 (" + note + ")";
                        }
                        else
                        {
                            if (beforeTake != null) beforeTake(doc);
                            doc.TakeExternal(text, note, at);
                            desc = target + " rev " + doc.Rev + " (" + note + ")";
                            if (!done.Contains(doc)) done.Add(doc);
                        }
                        // Deleted only after taking; a failed delete is noted in the log line
                        // while the revision stays taken.
                        try { File.Delete(x.f); }
                        catch (Exception ex) { desc += " · 받을 판 파일을 지우지 못함: " + ex.Message; }
                        log.Add(desc);
                    }
                    catch (Exception ex) { log.Add(target + " 받지 못함 (" + Path.GetFileName(x.f) + "): " + ex.Message); break; }
                }
            }
            // '받을 판' 안의 빈 하위 폴더를 지운다
            try
            {
                // Longest paths first so empty children go before their parents; the inbox root is
                // not listed and stays.
                foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
            }
            catch { }
            if (log.Count > 0)
            {
                try
                {
                    var stamp = Now().ToString("yyyy-MM-dd HH:mm:ss");
                    File.AppendAllText(Path.Combine(root, InboxLogName),
                        string.Concat(log.Select(l => stamp + "  " + l + "\r\n")), new UTF8Encoding(false));
                }
                catch { }
                // Lines for a new doc or a new revision contain " rev "; other lines are reported
                // as skipped.
                int n = log.Count(l => l.Contains(" rev "));
                Notices.Add("받을 판에서 " + n + "개 판을 받았습니다" + (log.Count > n ? " · " + (log.Count - n) + "개는 건너뜀" : ""));
            }
            if (done.Count > 0) SaveJson();
            return done;
        }

        /// <summary>작품 폴더의 자물쇠 — 열려 있는 동안 잡아 둔다. null이면 이미 열려 있는 작품.</summary>
        public static FileStream TryLock(string dir)
        {
            try
            {
                // The lock file is held with FileShare.None; a second open from any process fails
                // and gives null, and the caller keeps the stream until the work closes.
                var path = Path.Combine(dir, ".revs", "open.lock");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch { return null; }
        }

        /// <summary>열려 있는 동안 바깥에서 바뀐 글을 판으로 받아들인다. 받은 것이 있으면 저장이 뒤따른다.</summary>
        public List<Doc> TakeExternalChanges()
        {
            var done = new List<Doc>();
            foreach (var d in AllDocs().ToList())
                if (d.ChangedOnDisk())
                {
                    string text;
                    // An unreadable file is skipped and not remembered, so the next call tries it
                    // again.
                    try { text = Doc.FromFile(File.ReadAllText(d.FullPath, Encoding.UTF8)); }
                    catch { continue; }
                    // Same text: the file state is remembered so it is not reported again.
                    if (text == d.Text) { d.Remember(); continue; }
                    d.TakeExternal(text, "바깥 수정", null);
                    done.Add(d);
                    Notices.Add("'" + d.Title + "'가 바깥에서 바뀌어 rev " + d.Rev + "로 받았습니다");
                }
            if (done.Count > 0) SaveJson();
            return done;
        }
        /// <summary>work.json이 바깥에서 바뀌었으면 디스크에서 트리를 다시 읽는다.</summary>
        public bool ReloadTreeIfChanged()
        {
            if (!JsonChangedOnDisk()) return false;
            Work w;
            // A full Load, so it may also adopt new files and save work.json on its own.
            try { w = Load(Dir); }
            catch { RememberJson(); Notices.Add("work.json을 읽을 수 없어 지금 트리를 그대로 둡니다"); return false; }
            Title = w.Title; Goal = w.Goal; NextId = Math.Max(NextId, w.NextId);   // 식별자는 되돌리지 않는다
            // 같은 글은 지금 것을 그대로 쓴다 — 노드만 다시 묶는다
            var keep = AllDocs().ToDictionary(d => d.Id);
            foreach (var n in All(w.Material).Concat(All(w.Manuscript)).Concat(All(w.Trash)).Where(x => x.IsDoc).ToList())
            {
                Doc mine;
                // A doc with the same id and file keeps its in-memory object, moved onto the new
                // node, with only the goal taken from the json.
                if (keep.TryGetValue(n.Id, out mine) && string.Equals(mine.File, n.Doc.File, StringComparison.OrdinalIgnoreCase))
                {
                    mine.Node = n; mine.Goal = n.Doc.Goal; n.Doc = mine;
                }
                else n.Doc.Work = this;
            }
            // The roots are swapped; docs missing from the new json leave the tree, and their
            // files stay on disk.
            Material = w.Material; Manuscript = w.Manuscript; Trash = w.Trash;
            // Every doc, reused or new, now points at this work rather than the temporary one.
            foreach (var d in AllDocs()) d.Work = this;
            RememberJson();
            Notices.Add("work.json이 바깥에서 바뀌어 트리를 다시 읽었습니다");
            return true;
        }
        /// <summary>이전 버전이 만든 안내 파일을 지운다 — 내용이 그 안내문일 때만.</summary>
        public void RemoveOldGuide()
        {
            try
            {
                var p = Path.Combine(Dir, "Claude_안내.txt");
                // Deleted only when its text, after a leading BOM, starts with the fixed header;
                // every error is ignored.
                if (File.Exists(p) && File.ReadAllText(p, Encoding.UTF8).TrimStart('\uFEFF').StartsWith("ZalvaVex 작품 폴더 안내"))
                    File.Delete(p);
            }
            catch { }
        }
    }
}
