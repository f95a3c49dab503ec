/*
 * Picks one run mode from the first command-line argument: a windowless self-check, sample
 * creation, a one-shot intake of outside changes into a closed work folder, a JSON-RPC line
 * server, single-window UI previews, or the normal main window. Before any window opens, it
 * installs crash handlers that append the exception, thread and GUI handle counts to crash.log and
 * show a message. It then loads settings and applies the theme, which the previews and the main
 * window all depend on. Take and SelfTest read the same "log=" argument, and SelfTest calls Take
 * directly to check how intake behaves around the folder lock. An environment variable can also
 * turn on logging of every first-chance exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace ZalvaVex
{
    /// <summary>
    /// Static holder for the entry point, the crash reporting helpers and the two windowless modes,
    /// Take and SelfTest, which do not need the message loop.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// GetGuiResources from user32 returns the number of GDI objects (flag 0) or USER objects
        /// (flag 1) held by the given process. It returns 0 on failure rather than throwing, so a 0
        /// in the logs may mean the count could not be read.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetGuiResources(IntPtr hProcess, int flags);

        /// <summary>
        /// Writes the log entry and shows the message, each in its own try. A failure while writing
        /// (for example a missing data folder) still lets the message appear, and a failure while
        /// showing it never throws out of an exception handler. ex may be null because
        /// UnhandledException passes an object that need not be an Exception; the ?. calls then
        /// give empty text.
        /// </summary>
        static void CrashLog(Exception ex)
        {
            try
            {
                // The file is appended to, not overwritten, so repeated crashes pile up in one
                // file; UTF8Encoding(false) writes no byte order mark.
                string p = Path.Combine(AppInfo.DataDir, "crash.log");
                // One entry is the local timestamp, the version text, the managed thread id and
                // apartment state, the GDI/USER counts, then ex.ToString() with its stack,
                // followed by a blank line that separates entries.
                File.AppendAllText(p,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + AppInfo.VersionText +
                    " thread=" + Thread.CurrentThread.ManagedThreadId +
                    " apt=" + Thread.CurrentThread.GetApartmentState() +
                    " " + GuiCounts() + "\r\n" +
                    ex?.ToString() + "\r\n\r\n", new UTF8Encoding(false));
            }
            catch { }
            try
            {
                // The message says the text was auto-saved and asks the user to report through the
                // error-report button; with a null exception only the fixed wording is shown.
                MessageBox.Show("예상하지 못한 오류가 났습니다.\n" + ex?.Message +
                    "\n\n글은 자동 저장되어 있습니다. [오류 신고]로 알려 주시면 고치겠습니다.",
                    "ZalvaVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }

        /// <summary>
        /// Returns "gdi=N user=M" for the current process, or an empty string if getting the
        /// process handle or the P/Invoke throws. This matters because it is called from crash and
        /// first-chance handlers, where a second exception must not escape.
        /// </summary>
        static string GuiCounts()
        {
            try
            {
                IntPtr h = System.Diagnostics.Process.GetCurrentProcess().Handle;
                return "gdi=" + GetGuiResources(h, 0) + " user=" + GetGuiResources(h, 1);
            }
            catch { return ""; }
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread. The int returned is the
        /// exit code: the self-check failure count, Take's code, the server's result, or 0.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // 시험용: 예외가 일어난 자리를 파일에 남긴다 (조용히 삼켜도 잡을 수 있게)
            string fc = Environment.GetEnvironmentVariable("IZ_TEST_FIRSTCHANCE");
            // When IZ_TEST_FIRSTCHANCE names a file, every first-chance exception is appended to
            // it, including ones that are caught and swallowed later and would otherwise leave no
            // trace.
            if (!string.IsNullOrEmpty(fc))
            {
                // n is captured by the lambda and shared across all its calls. Because the old
                // value is compared, entries are written while n is 0 through 300, 301 in total,
                // so an exception loop cannot grow the file without bound.
                int n = 0;
                AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
                {
                    if (n++ > 300) return;
                    // Write errors are swallowed so that the diagnostic never changes how the
                    // program runs.
                    try
                    {
                        // Environment.StackTrace is taken inside the handler, so it shows the
                        // frames that led to the throw. A Win32Exception additionally gets its
                        // native error code.
                        File.AppendAllText(fc, DateTime.Now.ToString("HH:mm:ss.fff") + " " + GuiCounts()
                            + " " + e.Exception.GetType().Name + ": " + e.Exception.Message +
                            (e.Exception is System.ComponentModel.Win32Exception we ? " code=" + we.NativeErrorCode : "")
                            + "\r\n" + Environment.StackTrace + "\r\n\r\n",
                            new UTF8Encoding(false));
                    }
                    catch { }
                };
            }
            // The modes are tested in this order before any UI setup, and only args[0] chooses the
            // mode. "--make-sample" needs a path as a second argument; given alone, it matches
            // nothing here and startup continues to the main window.
            if (args.Length >= 1 && args[0] == "--test") return SelfTest(args.Skip(1).ToArray());
            if (args.Length >= 2 && args[0] == "--make-sample") { Sample.Make(args[1]); return 0; }
            if (args.Length >= 1 && args[0] == "--take") return Take(args.Skip(1).ToArray());
            // The server mode returns straight from Main, so it runs without visual styles, crash
            // handlers, settings or theme.
            if (args.Length >= 1 && args[0] == "--mcp") return Mcp.Run();

            // Visual styles and the text-rendering default must be set before the first control is
            // created, so they come before settings, theme and any form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends exceptions on the UI thread to ThreadException, where CrashLog
            // reports them and the loop keeps running. Exceptions on other threads reach
            // UnhandledException, and the process still ends after CrashLog returns.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => CrashLog(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => CrashLog(e.ExceptionObject as Exception);

            // The stored theme mode can be overridden by IZ_TEST_THEME, but only with "auto",
            // "light" or "dark"; any other value is ignored.
            Settings settings = Settings.Load();
            string theme = Environment.GetEnvironmentVariable("IZ_TEST_THEME");
            if (theme == "auto" || theme == "light" || theme == "dark") settings.ThemeMode = theme;
            // Both exclusion flags are copied into Theme's static fields before Theme.Set, so they
            // are already in place when the theme is first applied.
            Theme.ExcludePhone = settings.PhoneLight;
            Theme.ExcludeFolder = settings.FolderLight;
            // Resolve turns the mode into the dark flag; the self-check expects "dark" to give
            // true and "light" to give false.
            Theme.Set(Theme.Resolve(settings.ThemeMode));

            // 화면 시험용: 창 하나만 띄운다
            if (args.Length >= 1 && args[0] == "--report-ui")
            {
                // Each preview mode opens one window with fixed sample content and returns 0.
                // Previews still get the crash handlers and theme but skip the Start menu check
                // and the main form.
                Application.Run(new ReportForm(settings, new[] { "12:30:05 '3화' 저장 못 함: 다른 프로그램이 파일을 쓰는 중" }, "작품: 문서 18개 · 지금 문서 rev 4"));
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--newver-ui")
            {
                // Called without Application.Run; Main returns as soon as this call returns.
                Ui.ShowNewVersion(null, "9.9.9.9");
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--settings-ui")
            {
                // The settings window gets fixed sample arguments instead of values from an opened
                // work.
                Application.Run(new SettingsForm(settings, 5500, "별빛 정원"));
                return 0;
            }

            // Runs only on a normal start, before the main form is created.
            StartMenu.FixIfMoved();
            // Blocks until the main form closes; the process exits with 0 after that.
            Application.Run(new MainForm(settings));
            return 0;
        }

        // 작품이 열려 있지 않을 때 바깥에서 고친 것과 받을 판을 받는다. 결과는 log= 파일에 남긴다.
        static int Take(string[] args)
        {
            // The first "log=" argument gives the log path, and the first argument not starting
            // with "log=" is the work folder. For example, {"작품", "log=out.txt"} gives dir "작품"
            // and log "out.txt". With no folder argument, dir is null and the last opened work
            // from settings is used.
            string log = args.Where(a => a.StartsWith("log=")).Select(a => a.Substring(4)).FirstOrDefault();
            string dir = args.FirstOrDefault(a => !a.StartsWith("log="));
            // Messages are collected and written only once, at the end. The codes are 0 for
            // success (including nothing to take), 1 for a non-work folder or any exception, and 2
            // when the work is locked.
            List<string> lines = new List<string>();
            int code = 0;
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) dir = Settings.Load().LastWork;
                // A folder counts as a work only if it holds work.json; this is checked before the
                // path is normalised.
                if (string.IsNullOrWhiteSpace(dir) || !File.Exists(Path.Combine(dir, "work.json")))
                { lines.Add("작품 폴더가 아닙니다(work.json 없음): " + dir); code = 1; }
                else
                {
                    // Trimming spaces and trailing separators and then taking the full path gives
                    // one spelling of the folder, e.g. "작품\" becomes the absolute path without the
                    // slash. The lock and the messages use that spelling.
                    dir = Path.GetFullPath(dir.Trim().TrimEnd('\\', '/'));
                    // TryLock returns null while another holder has the lock; the self-check holds
                    // it and expects code 2. The using releases the lock after intake, even when a
                    // step throws.
                    using (FileStream lk = Work.TryLock(dir))
                    {
                        if (lk == null) { lines.Add("작품이 Iz Writer에서 열려 있어 프로그램이 받습니다: " + dir); code = 2; }
                        else
                        {
                            // Files edited while the work was closed become revisions first, and
                            // inbox versions are then taken on top of that state. work.json is
                            // saved at most once: the break stops after the first document that
                            // needs it.
                            Work work = Work.Load(dir, readOnly: false);
                            work.TakeClosedChanges();
                            work.TakeInbox();
                            foreach (Doc dd in work.AllDocs()) if (dd.NeedsJson) { work.SaveJson(); break; }
                            lines.Add("작품: " + work.Title + " (" + dir + ")");
                            // Work collects its own notices during the two steps; an empty list is
                            // reported as nothing to take.
                            lines.AddRange(work.Notices);
                            if (work.Notices.Count == 0) lines.Add("받을 것 없음");
                        }
                    }
                }
            }
            catch (Exception ex) { lines.Add("오류: " + ex.Message); code = 1; }
            // Overwrites the log with CRLF lines and no BOM. A write failure is ignored, so the
            // exit code still reflects the intake itself.
            if (!string.IsNullOrEmpty(log))
                try { File.WriteAllText(log, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false)); } catch { }
            return code;
        }

        // 네이티브 시험 (창 없이). 실행:  ZalvaVex.exe --test
        static int SelfTest(string[] args)
        {
            // Same "log=" rule as Take. Without it, the report goes to the console.
            string logPath = args.Where(a => a.StartsWith("log=")).Select(a => a.Substring(4)).FirstOrDefault();
            StringBuilder sb = new StringBuilder();
            int bad = 0;
            // ok writes "OK" or "FAIL", a tab, the check name and an optional tab plus detail, and
            // counts failures in bad. The method returns bad, so exit code 0 means every check
            // passed.
            void ok(string name, bool cond, string detail = "") { sb.AppendLine((cond ? "OK\t" : "FAIL\t") + name + (!string.IsNullOrEmpty(detail) ? "\t" + detail : "")); if (!cond) bad++; }
            sb.AppendLine("ZalvaVex " + AppInfo.VersionText + " selftest exe=" + AppInfo.ExePath);

            // A temp parent folder with an 8-hex-digit suffix from a GUID keeps separate runs
            // apart. The work and the second work made later both live under it, and the final
            // cleanup deletes this parent.
            string exDir = Path.Combine(Path.GetTempPath(), "ZalvaVexTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string work = Path.Combine(exDir, "시험 작품");
            try
            {
                // A new work starts with only work.json and four material groups; no manuscript
                // folder exists until the first document.
                Work w = Work.Create(work, "시험 작품", 5500);          // 빈 작품으로 시작(4개 그룹만)
                ok("create work.json", File.Exists(Path.Combine(work, "work.json")));
                ok("no guide file", !File.Exists(Path.Combine(work, "Claude_안내.txt")));
                ok("create 4 groups", string.Join(",", w.Material.Children.Select(c => c.Name)) == "설정,인물,복선,메모");
                ok("new work empty", w.Manuscript.Children.Count == 0
                                     && Directory.GetFileSystemEntries(work).Select(Path.GetFileName).SequenceEqual(new[] { "work.json" }),
                   string.Join(",", Directory.GetFileSystemEntries(work).Select(Path.GetFileName)));
                Work we0 = Work.Load(work, readOnly: false);
                // Reloading the empty work finds no documents, the same four groups, and nothing
                // to adopt (AdoptNewFiles returns false).
                ok("empty work reload", we0.AllDocs().Count() == 0 && we0.Material.Children.Count == 4 && !we0.AdoptNewFiles());

                // 첫 글을 만들면 원고 폴더가 생기고, 회차(rev)는 아직 없다
                Doc d1 = w.AddDoc(w.Manuscript, w.NextEpisodeTitle(w.Manuscript) + "\n\n ");
                // NextEpisodeTitle on an empty manuscript gives "1화". The first document creates
                // the manuscript folder but not the material one, and it stays at rev 0 with no
                // revision folder.
                ok("first doc makes 원고 folder (rev 없음)",
                   d1.Title == "1화" && File.Exists(d1.FullPath) && Directory.Exists(Path.Combine(work, "원고"))
                   && !Directory.Exists(Path.Combine(work, "자료")) && d1.Rev == 0 && d1.Revs.Count == 0 && !Directory.Exists(d1.RevDir),
                   d1.Title + " rev" + d1.Rev);

                // 문단 번호 거터가 쓰는 문단 시작
                int[] ps = ParaGutter.ParagraphStarts("제목\n\n 첫 문단\n\n 둘째\n   \n셋째");
                // Offsets 4, 11 and 19 show the rules: the title line at 0 is not a paragraph, a
                // paragraph starts at its leading space, and the whitespace-only line is skipped.
                ok("paragraph numbers", string.Join(",", ps) == "4,11,19", string.Join(",", ps));
                // 바뀐 곳 맞추기 — 같은 문단끼리 짝짓는다
                int[] a = LineDiff.Align(new[] { "t", "", "a", "", "b", "", "c" }, new[] { "t", "", "a", "", "새", "", "b", "", "c" });
                // Align maps each new line to an old index. The inserted "새" and its following
                // blank both get 3, the index of the last matched old line, and the later lines
                // continue as 4, 5, 6.
                ok("align same paragraphs", a.SequenceEqual(new[] { 0, 1, 2, 3, 3, 3, 4, 5, 6 }), string.Join(",", a));
                int[] b = LineDiff.Align(new[] { "t", "", "x", "", "y" }, new[] { "t", "", "y" });
                ok("align after delete", b[2] == 4, string.Join(",", b));

                // 화면 테마 — 어두운 색으로 바꾸기
                Color wt = Theme.ToDark(Color.White), bt = Theme.ToDark(Color.Black), acc = Theme.ToDark(AppInfo.Accent);
                // ToDark turns white very dark (brightness under 0.2) and black very light (over
                // 0.85), and maps the accent to one fixed RGB value.
                ok("dark colors", wt.GetBrightness() < 0.2f && bt.GetBrightness() > 0.85f
                   && acc.ToArgb() == Color.FromArgb(222, 110, 40).ToArgb(),
                   $"white→{wt.R},{wt.G},{wt.B} black→{bt.R},{bt.G},{bt.B} accent→{acc.R},{acc.G},{acc.B}");
                Color ink = Theme.ToDark(AppInfo.Line), pan = Theme.ToDark(AppInfo.Panel);
                // After the mapping, background stays darker than panel, and panel darker than
                // line ink, so these layers keep a fixed order in the dark theme.
                ok("dark keeps order", wt.GetBrightness() < pan.GetBrightness() && pan.GetBrightness() < ink.GetBrightness(),
                   $"{wt.GetBrightness():0.00} < {pan.GetBrightness():0.00} < {ink.GetBrightness():0.00}");
                ok("theme resolve", Theme.Resolve("dark") && !Theme.Resolve("light"));

                // Attach한 창은 어두운 색으로 바뀌고, 끄면 원래 색으로 돌아온다
                try
                {
                    // Checks that Attach plus Set(true) darkens existing controls, that a colour
                    // assigned later is converted at once, and that a control added later is
                    // converted and takes its parent's back colour. The finally block resets to
                    // light so a failed check cannot leave later checks dark.
                    using (Form f = new Form { BackColor = Color.White })
                    {
                        Panel p = new Panel();
                        Label la = new Label { ForeColor = AppInfo.Navy }, li = new Label();
                        p.Controls.Add(la); p.Controls.Add(li); f.Controls.Add(p);
                        Theme.Attach(f);
                        Theme.Set(true);
                        bool darkBack = f.BackColor == Theme.ToDark(Color.White) && p.BackColor == f.BackColor
                                        && la.ForeColor == Theme.ToDark(AppInfo.Navy);
                        li.ForeColor = AppInfo.Dim;
                        bool live = li.ForeColor == Theme.ToDark(AppInfo.Dim);
                        Label red = new Label { ForeColor = AppInfo.Bad };
                        p.Controls.Add(red);
                        bool added = red.ForeColor == Theme.ToDark(AppInfo.Bad) && red.BackColor == p.BackColor;
                        string detail = $"{red.ForeColor} {red.BackColor} {p.BackColor}";
                        // Raw records (10,20,30) as the control's light colour, so switching back
                        // to light shows exactly that value instead of reconverting it.
                        Theme.Raw(la, null, Color.FromArgb(10, 20, 30));
                        Theme.Set(false);
                        bool back = f.BackColor == Color.White && li.ForeColor == AppInfo.Dim
                                    && red.ForeColor == AppInfo.Bad && la.ForeColor == Color.FromArgb(10, 20, 30);
                        ok("theme switch", darkBack && live && added && back,
                           $"dark {darkBack} live {live} added {added} back {back} {(added ? "" : detail)}");
                    }
                }
                finally { Theme.Set(false); }

                // 새 글은 rev 0으로 시작한다
                Doc d = w.AddDoc(w.Manuscript, "2화 시험\n\n 첫 문단.");
                // A new document is sealed at rev 0. BeginEdit returns true only when it opens a
                // new revision; a second call while it is open returns false and keeps the same
                // number.
                ok("new doc no rev", d.Rev == 0 && d.Sealed && d.Revs.Count == 0 && File.Exists(d.FullPath));
                ok("first edit → rev1", d.BeginEdit() && d.Rev == 1);
                ok("edit open rev = same rev", !d.BeginEdit() && d.Rev == 1);
                d.Save("2화 시험\n\n 첫 문단. 더 씀.");
                d.Seal();
                // Seal ends the editing session, so the next BeginEdit opens rev 2.
                ok("begin edit after seal → rev2", d.BeginEdit() && d.Rev == 2);
                d.Save("2화 시험\n\n 첫 문단. 더 씀.\n\n 둘째 문단.");
                d.Save("2화 시험\n\n 첫 문단. 더 씀.\n\n 둘째 문단. 고침.");
                // Saves inside one session overwrite the open revision, so the list holds only rev
                // 1 and rev 2.
                ok("session saves stay rev2", d.Rev == 2 && d.Revs.Count == 2, string.Join(",", d.Revs.Select(r => r.N)));
                ok("rev1 file kept", d.ReadRev(1) == "2화 시험\n\n 첫 문단. 더 씀.", d.ReadRev(1));
                // Text is passed with "\n", but the file on disk has CRLF line ends and no UTF-8
                // BOM (its first three bytes are not EF BB BF).
                ok("file is CRLF UTF-8", File.ReadAllText(d.FullPath, Encoding.UTF8).Contains("\r\n")
                   && !File.ReadAllBytes(d.FullPath).Take(3).SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF }));
                w.SaveJson();

                // 저장 뒤 다시 열기
                Work w2 = Work.Load(work, readOnly: false);
                Doc d2 = w2.AllDocs().First(x => x.Id == d.Id);
                // A reload from work.json must give back the sealed state, the revision number and
                // the text, and the next edit must open rev 3.
                ok("reload sealed", d2.Sealed && d2.Rev == 2 && d2.Text == d.Text, $"sealed={d2.Sealed} rev={d2.Rev} same={d2.Text == d.Text} [{d2.Text.Replace("\n", "|")}]");
                ok("reload begin edit → rev3", d2.BeginEdit() && d2.Rev == 3);
                d2.Save(d2.Text + "\n\n 셋째 문단.");
                d2.Seal();

                // 밖에서 고치기 → 붙이지 않고 알리기 (사용자가 메모장 따위로 저장한 것)
                System.Threading.Thread.Sleep(50);
                // The 50 ms pause makes the overwrite's file time differ from the last save. The
                // outside edit becomes a sealed rev 4 noted "바깥 수정", and a second scan returns
                // nothing.
                File.WriteAllText(d2.FullPath, "2화 시험\r\n\r\n 메모장으로 고친 글.", new UTF8Encoding(false));
                List<Doc> alerts = w2.TakeExternalChanges();
                ok("external change → rev4", alerts.Count == 1 && d2.Rev == 4 && d2.Sealed && d2.RevInfoOf(4)?.Note == "바깥 수정"
                    , $"rev{d2.Rev} n={alerts.Count}");
                ok("external no repeat", w2.TakeExternalChanges().Count == 0);

                // 안 열려 있을 때 바깥에서 고친 것 → 다음에 열 때 그 글로 한 회차 늘어난다
                string w3path = Path.Combine(Path.GetDirectoryName(work), "받기 시험");
                // A second work next to the first holds the closed-change, inbox and Take checks;
                // it is deleted after those checks.
                Work w3 = Work.Create(w3path, "받기 시험", 5500);
                Doc d3 = w3.AddDoc(w3.Manuscript, "2화 시험\n\n 처음 글.", -1, true);
                w3.SaveJson();
                System.Threading.Thread.Sleep(50);
                File.WriteAllText(d3.FullPath, "2화 시험\r\n\r\n 닫혀 있을 때 고친 글.", new UTF8Encoding(false));
                DateTime closedMark = new DateTime(2026, 11, 13, 9, 30, 0);
                // Setting the file to a fixed past time lets the check below prove that the new
                // revision keeps the file's time rather than the time it was taken.
                File.SetLastWriteTime(d3.FullPath, closedMark);     // 바깥이 고친 때
                Work w3b = Work.Load(w3path, readOnly: false);
                Doc d3b = w3b.AllDocs().First(x => x.Id == d3.Id);
                List<Doc> cc = w3b.TakeClosedChanges();
                ok("closed change → new rev", cc.Count == 1 && d3b.Rev == 2 && d3b.ReadRev(2) == d3b.Text
                    && d3b.Text.Contains("닫혀 있을 때") && d3b.RevInfoOf(2)?.Note == "바깥 수정(닫혀 있을 때)",
                    $"n={cc.Count} rev{d3b.Rev} note={d3b.RevInfoOf(d3b.Rev)?.Note}");
                // 새 회차의 시각은 파일이 고쳐진 때 — 받은 때(지금)가 아니다
                ok("closed change keeps file time", d3b.RevInfoOf(2)?.Time == closedMark, d3b.RevInfoOf(2)?.Time.ToString("s"));
                // A fresh load after the change was taken finds nothing more to take.
                ok("closed change no repeat", Work.Load(w3path, readOnly: false).TakeClosedChanges().Count == 0);

                // rev 0인 글을 닫혀 있을 때 고치면 rev 1이 된다
                Doc d6 = w3b.AddDoc(w3b.Manuscript, "9화");
                w3b.SaveJson();
                string json6 = w3b.JsonPath;
                DateTime jsonMark = DateTime.UtcNow;
                // work.json is set five minutes back so that the document file written next is
                // newer than it. A rev 0 document changed this way must become rev 1 with one
                // revision entry.
                File.SetLastWriteTimeUtc(json6, jsonMark.AddMinutes(-5));
                File.WriteAllText(d6.FullPath, "9화\r\n\r\n 닫혀 있을 때 처음 쓴 글.", new UTF8Encoding(false));
                Work w3c = Work.Load(w3path, readOnly: false);
                List<Doc> cc6 = w3c.TakeClosedChanges();
                Doc d6b = w3c.AllDocs().First(x => x.Id == d6.Id);
                ok("closed change on rev0 doc → rev1", cc6.Any(x => x.Id == d6.Id) && d6b.Rev == 1 && d6b.Revs.Count == 1, $"rev{d6b.Rev} revs={d6b.Revs.Count}");
                w3c.SaveJson();

                // ---- 받을 판 ----

                // 받을 판 파일 이름: 앞의 번호와 메모. 번호가 없으면 맨 뒤로 간다
                ok("inbox name", Work.InboxName("01 초고2.txt").num == 1 && Work.InboxName("01 초고2.txt").note == "초고2"
                   && Work.InboxName("10_퇴고1.txt").num == 10 && Work.InboxName("10_퇴고1.txt").note == "퇴고1"
                   && Work.InboxName("원고.txt").num == int.MaxValue);

                // Inbox names parse as a leading number plus a note: "01 초고2.txt" gives 1 and
                // "초고2", "10_퇴고1.txt" gives 10 and "퇴고1", and a name with no number gets
                // int.MaxValue so it sorts last.
                Work w4 = Work.Load(w3path, readOnly: false);
                Doc d4 = w4.AllDocs().First(x => x.Id == d3.Id);
                int baseRev = d4.Rev;
                // The inbox folder for an existing document is the inbox path plus the document's
                // relative path without extension, so 원고/2화.txt maps to a folder 원고/2화.
                string idir = Path.Combine(w4.InboxPath, Path.ChangeExtension(d4.File, null));   // 원고/2화.txt → 원고/2화
                Directory.CreateDirectory(idir);
                // Writes without a BOM and then sets the file time, so the revision times can be
                // compared with known values.
                void put(string path, string text, DateTime t) { File.WriteAllText(path, text, new UTF8Encoding(false)); File.SetLastWriteTime(path, t); }
                // 번호순으로 받는다 — 파일 시각 순이 아니다. 3 퇴고2는 앞 판과 글이 같다
                put(Path.Combine(idir, "10 원고1.txt"), "2화 시험\r\n\r\n 원고1.", new DateTime(2026, 11, 14, 12, 0, 0));
                // Taken in number order 1, 2, 3, 10, whatever the file times. "3 퇴고2" repeats the
                // text of "2 퇴고1", so it is skipped and logged as "건너뜀", leaving three new
                // revisions: 초고2, 퇴고1, 원고1.
                put(Path.Combine(idir, "2 퇴고1.txt"),  "2화 시험\r\n\r\n 퇴고1.", new DateTime(2026, 11, 14, 11, 0, 0));
                put(Path.Combine(idir, "1 초고2.txt"),  "2화 시험\r\n\r\n 초고2.", new DateTime(2026, 11, 14, 10, 0, 0));
                put(Path.Combine(idir, "3 퇴고2.txt"),  "2화 시험\r\n\r\n 퇴고1.", new DateTime(2026, 11, 14, 11, 30, 0));

                // 없는 글은 새 회차로 그 폴더 아래에 만든다
                string sdir = Path.Combine(w4.InboxPath, "원고", "2부", "71화");
                // No document matches this path, so a new document is created under 원고/2부. Its two
                // files give rev 1 (초고1) and rev 2, and the current text is the second one.
                Directory.CreateDirectory(sdir);
                put(Path.Combine(sdir, "01 초고1.txt"), "71화 새 회차\r\n\r\n 첫 판.", new DateTime(2026, 11, 14, 9, 0, 0));
                put(Path.Combine(sdir, "02 초고2.txt"), "71화 새 회차\r\n\r\n 둘째 판.", new DateTime(2026, 11, 14, 9, 10, 0));

                // 자료도 그 그룹 아래에 받는다
                string mdir = Path.Combine(w4.InboxPath, "자료", "인물", "여동생 말투 기준표");
                // A folder under 자료/<group> creates material in that group. The file "01.txt" has
                // no note, so the revision note becomes "바깥 수정".
                Directory.CreateDirectory(mdir);
                put(Path.Combine(mdir, "01.txt"), "여동생 말투 기준표\n\n 반말.", new DateTime(2026, 11, 14, 8, 0, 0));

                // 받을 판 맨 위의 파일은 건드리지 않는다
                File.WriteAllText(Path.Combine(w4.InboxPath, "메모.txt"), "받을 판 맨 위 파일은 건드리지 않음");

                w4.TakeInbox();
                // The current text, rev base+2 and the file on disk must all match the versions
                // taken in name order.
                bool ii = d4.Rev == baseRev + 3
                    && d4.RevInfoOf(baseRev + 1)?.Note == "초고2"
                    && d4.RevInfoOf(baseRev + 2)?.Note == "퇴고1"
                    && d4.RevInfoOf(baseRev + 3)?.Note == "원고1"
                    && d4.ReadRev(baseRev + 2).Contains("퇴고1.") && d4.Text.Contains("원고1.")
                    && File.ReadAllText(d4.FullPath, Encoding.UTF8).Contains("원고1.");
                ok("inbox revs in name order", ii, string.Join(",", d4.Revs.Select(x => x.N + ":" + x.Note)));
                // 회차의 시각은 파일의 원래 시각 — 받은 때(지금)가 아니다
                ok("inbox rev time = file time", d4.RevInfoOf(baseRev + 1)?.Time == new DateTime(2026, 11, 14, 10, 0, 0));

                Doc fresh = w4.AllDocs().FirstOrDefault(x => x.Title == "71화 새 회차");
                // The new document must sit in folder 2부 directly under the manuscript, not in the
                // inbox path's nesting.
                ok("inbox new doc in folder", fresh != null && fresh.Rev == 2 && fresh.RevInfoOf(1)?.Note == "초고1"
                   && fresh.Node.Parent.Name == "2부" && fresh.Node.Parent.Parent == w4.Manuscript && fresh.Text.Contains("둘째 판"),
                   fresh == null ? "없음" : $"rev{fresh.Rev} parent={fresh.Node.Parent.Name}");
                Doc mat = w4.AllDocs().FirstOrDefault(x => x.Title == "여동생 말투 기준표");
                ok("inbox material → group", mat != null && mat.Node.Parent.Name == "인물" && mat.Rev == 1 && mat.RevInfoOf(1)?.Note == "바깥 수정");
                // 비운 '받을 판' — 받은 것만 지워진다
                ok("inbox cleaned", !Directory.Exists(Path.Combine(w4.InboxPath, "원고")) && !Directory.Exists(Path.Combine(w4.InboxPath, "자료"))
                    && File.Exists(Path.Combine(w4.InboxPath, "메모.txt"))
                    && File.ReadAllText(Path.Combine(w4.InboxPath, "처리 기록.txt"), Encoding.UTF8).Contains("건너뜀"),
                   string.Join(",", Directory.GetFileSystemEntries(w4.InboxPath).Select(Path.GetFileName)));
                // A fresh load shows the inbox results were saved, and TakeClosedChanges finds
                // nothing, so writes made by intake are not mistaken for outside edits.
                Work w5 = Work.Load(w3path, readOnly: false);
                ok("inbox saved to json", w5.AllDocs().Any(x => x.Title == "71화 새 회차")
                    && w5.AllDocs().First(x => x.Id == d3.Id).Rev == baseRev + 3 && w5.TakeClosedChanges().Count == 0);

                // 막 쓴 파일은 곧바로 받지 않는다
                Directory.CreateDirectory(idir);
                File.WriteAllText(Path.Combine(idir, "01 원고2.txt"), "2화 시험\r\n\r\n 원고2.", new UTF8Encoding(false));
                // With 1500 passed, a file written a moment ago is not taken and stays in place.
                ok("inbox waits for fresh file", w5.TakeInbox(null, 1500).Count == 0 && File.Exists(Path.Combine(idir, "01 원고2.txt")));

                // --take: 작품이 열려 있으면 받지 않고(잠금 파일을 빼앗지 않는다), 닫혀 있으면 받는다
                string takeLog = Path.Combine(Path.GetDirectoryName(work), "take.txt");
                // While this lock is held, Take must return 2 without taking the lock away, and
                // the inbox file must remain.
                using (FileStream liveLock = Work.TryLock(w3path))
                {
                    int tc = Take(new[] { w3path, "log=" + takeLog });
                    ok("take skips open work", liveLock != null && tc == 2 && File.Exists(Path.Combine(idir, "01 원고2.txt")), $"code={tc}");
                }
                // Once the lock is released, Take applies the file as rev base+4 noted "원고2",
                // removes the emptied folder, and logs one item taken.
                int tc2 = Take(new[] { w3path, "log=" + takeLog });
                Doc d3t = Work.Load(w3path, readOnly: false).AllDocs().First(x => x.Id == d3.Id);
                ok("take applies inbox", tc2 == 0 && d3t.Rev == baseRev + 4 && d3t.RevInfoOf(baseRev + 4)?.Note == "원고2"
                    && !Directory.Exists(idir) && File.ReadAllText(takeLog, Encoding.UTF8).Contains("받을 판에서 1개"),
                   $"code={tc2} rev{d3t.Rev} log={File.ReadAllText(takeLog, Encoding.UTF8).Replace("\r\n", "|")}");
                // The parent folder has no work.json, so Take returns 1.
                ok("take bad folder", Take(new[] { Path.GetDirectoryName(work), "log=" + takeLog }) == 1);

                try { Directory.Delete(w3path, true); } catch { }

                // ---- MCP 서버 ----
                string mroot = Path.Combine(Path.GetDirectoryName(work), "mcp_root");
                // RootDir is swapped for a fresh folder so the handler only sees works made here.
                // The finally block restores the old provider and deletes the folder.
                if (Directory.Exists(mroot)) Directory.Delete(mroot, true);
                Directory.CreateDirectory(mroot);
                Func<string> oldRoot = Mcp.RootDir;
                Mcp.RootDir = () => mroot;
                try
                {
                    // 요청 한 줄을 보내고 답 한 줄을 읽는다 (jsonrpc·id 채움)
                    int rid = 0;
                    // Builds a JSON-RPC 2.0 request with a rising id, passes it to Mcp.Handle as
                    // one line, and fails unless the reply is a single line.
                    Dictionary<string, object> RpcM(string method, object prm)
                    {
                        Dictionary<string, object> o = new Dictionary<string, object>{ { "jsonrpc", "2.0" }, { "id", ++rid }, { "method", method } };
                        if (prm != null) o["params"] = prm;
                        string s = Mcp.Handle(MiniJson.WriteLine(o));
                        if (s == null || s.Contains("\n")) throw new Exception("답이 한 줄이 아님: " + s);
                        return MiniJson.Parse(s) as Dictionary<string, object>;
                    }
                    // Returns the text of the first content item and the isError flag, which
                    // defaults to false when absent.
                    Dictionary<string, object> Call(string name, Dictionary<string, object> arg)
                    {
                        Dictionary<string, object> res = RpcM("tools/call", new Dictionary<string, object> { { "name", name }, { "arguments", arg } })["result"] as Dictionary<string, object>;
                        return new Dictionary<string, object> { { "text", MiniJson.S(MiniJson.L(res, "content")[0] as Dictionary<string, object>, "text") }, { "err", MiniJson.B(res, "isError", false) } };
                    }
                    Dictionary<string, object> rev(string note, string text) => new Dictionary<string, object> { { "note", note }, { "text", text } };

                    Dictionary<string, object> init = RpcM("initialize", new Dictionary<string, object>
                    { { "protocolVersion", "2025-06-18" }, { "capabilities", new Dictionary<string, object>() }, { "clientInfo", new Dictionary<string, object> { { "name", "test" }, { "version", "1" } } } })["result"] as Dictionary<string, object>;
                    // initialize must echo the requested protocol version and name the server
                    // "zalvavex".
                    ok("mcp initialize", MiniJson.S(init, "protocolVersion") == "2025-06-18" && MiniJson.S(init["serverInfo"] as Dictionary<string, object>, "name") == "zalvavex");
                    // A message without an id is a notification, and Handle returns null, meaning
                    // no reply line.
                    ok("mcp notification no reply", Mcp.Handle("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}") == null);

                    List<object> tools = MiniJson.L(RpcM("tools/list", null)["result"] as Dictionary<string, object>, "tools");
                    // Exactly seven tools are listed, and one of them is add_revs.
                    ok("mcp tools/list", tools.Count == 7 && tools.OfType<Dictionary<string, object>>().Any(t => MiniJson.S(t, "name") == "add_revs"), "count=" + tools.Count);
                    ok("mcp unknown method", RpcM("nope/x", null).ContainsKey("error"));

                    // 새 작품 만들기 + 회차 보내기
                    var tWork = Call("create_work", new Dictionary<string, object> { { "title", "엠시피 시험" } });
                    string mwork = Path.Combine(mroot, "엠시피 시험");
                    // create_work makes the work folder under the swapped root.
                    ok("mcp create_work", !((bool)tWork["err"]) && Work.IsWork(mwork), (string)tWork["text"]);

                    // On a closed work, add_revs with a new path creates 원고/01화.txt with both
                    // revisions directly; nothing goes to the inbox.
                    var t1 = Call("add_revs", new Dictionary<string, object>
                    { { "work", "엠시피 시험" }, { "doc", "원고/01화" }, { "revs", new List<object> { rev("초고1", "1화 첫 만남\n\n 초고1 글."), rev("초고2", "1화 첫 만남\n\n 초고2 글.") } } });
                    Work mw = Work.Load(mwork, readOnly: false);
                    Doc md = mw.AllDocs().FirstOrDefault(x => x.File.Replace('\\', '/') == "원고/01화.txt");
                    ok("mcp add_revs new doc closed", !((bool)t1["err"]) && md != null && md.Revs.Count == 2
                       && md.RevInfoOf(2)?.Note == "초고2" && md.Text.Contains("초고2 글") && !Directory.Exists(Path.Combine(mwork, "받을 판", "원고")),
                       ((string)t1["text"]).Replace("\n", "|") + $" revs={md?.Revs.Count}");

                    // 같은 글을 또 보내면 회차가 늘지 않는다 (제목으로도 찾는다)
                    Dictionary<string, object> t2 = Call("add_revs", new Dictionary<string, object>
                    { { "work", "엠시피 시험" }, { "doc", "1화 첫 만남" }, { "revs", new List<object> { rev("같은 글", "1화 첫 만남\n\n 초고2 글.") } } });
                    // Sending text equal to the current revision adds nothing. The document is
                    // found here by its title rather than its path.
                    ok("mcp add_revs same text skipped", !((bool)t2["err"])
                       && Work.Load(mwork, readOnly: false).AllDocs().First(x => x.Id == md.Id).Revs.Count == 2, ((string)t2["text"]).Replace("\n", "|"));

                    // 읽기 — 지정한 회차
                    var t3 = Call("read_doc", new Dictionary<string, object> { { "work", mwork }, { "doc", "원고/01화.txt" }, { "rev", 1 } });
                    // read_doc accepts the full work path, a file path with extension, and a
                    // revision number.
                    ok("mcp read_doc rev", !((bool)t3["err"]) && ((string)t3["text"]).Contains("초고1 글") && ((string)t3["text"]).Contains("초고1"), (string)t3["text"]);

                    // 회차 목록 · 자료 목록
                    Dictionary<string, object> t4 = Call("list_revs", new Dictionary<string, object> { { "work", "엠시피 시험" }, { "doc", md.Id } });
                    var t5 = Call("get_tree", new Dictionary<string, object> { { "work", "엠시피 시험" } });
                    // list_revs finds the document by id. get_tree shows file paths and material
                    // groups in brackets.
                    ok("mcp list_revs + get_tree", ((string)t4["text"]).Contains("rev 2") && ((string)t4["text"]).Contains("초고2")
                       && ((string)t5["text"]).Contains("file: 원고/01화.txt") && ((string)t5["text"]).Contains("[인물]"), ((string)t5["text"]).Replace("\n", "|"));

                    // 잘못된 경로·없는 작품은 거절한다
                    var tBad = Call("add_revs", new Dictionary<string, object> { { "work", "엠시피 시험" }, { "doc", "../밖" }, { "revs", new List<object> { rev("x", "x") } } });
                    // A path that climbs out of the work with ".." and an unknown work name both
                    // come back as errors.
                    ok("mcp bad path refused", (bool)tBad["err"] && (bool)Call("read_doc", new Dictionary<string, object> { { "work", "없는 작품" }, { "doc", "x" } })["err"]);

                    // 연 작품은 받을 판으로 간다(잠금 파일을 빼앗지 않는다)
                    using (FileStream lk = Work.TryLock(mwork))
                    {
                        Dictionary<string, object> tA = Call("list_works", new Dictionary<string, object>());
                        Dictionary<string, object> tO = Call("add_revs", new Dictionary<string, object>
                        { { "work", "엠시피 시험" }, { "doc", "원고/01화" }, { "revs", new List<object> { rev("퇴고1", "1화 첫 만남\n\n 퇴고1 글.") } } });
                        string inDir = Path.Combine(mwork, "받을 판", "원고", "01화");
                        // While the work is locked, list_works reports it as open and add_revs
                        // only writes "01 퇴고1.txt" into the inbox; the revision count stays 2.
                        ok("mcp open work → inbox only", lk != null && ((string)tA["text"]).Contains("열려 있음") && ((string)tO["text"]).Contains("열려 있어")
                           && File.Exists(Path.Combine(inDir, "01 퇴고1.txt"))
                           && Work.Load(mwork, readOnly: true).AllDocs().First(x => x.Id == md.Id).Revs.Count == 2,
                           ((string)tO["text"]).Replace("\n", "|") + " / " + ((string)tA["text"]).Replace("\n", "|"));
                    }
                    // After the lock is released, Take picks up the inbox file as rev 3 noted
                    // "퇴고1".
                    ok("mcp inbox taken after close", Take(new[] { mwork }) == 0
                       && Work.Load(mwork, readOnly: false).AllDocs().First(x => x.Id == md.Id).RevInfoOf(3)?.Note == "퇴고1");

                    // 작업 기록 읽기
                    var tLog = Call("read_log", new Dictionary<string, object> { { "work", "엠시피 시험" } });
                    // The work log must mention revisions added both directly and through the
                    // inbox.
                    ok("mcp read_log", ((string)tLog["text"]).Contains("퇴고1") && ((string)tLog["text"]).Contains("초고1"), ((string)tLog["text"]).Replace("\n", "|"));

                    // ---- stdio: 줄마다 요청 하나, 알림은 답이 없고 잘못된 JSON은 오류 ----
                    StringWriter swOut = new StringWriter();
                    // Run reads one request per line. initialize and ping each get a reply, the
                    // notification gets none, and the malformed line gets the standard JSON-RPC
                    // parse error -32700, so exactly three lines come out.
                    Mcp.Run(new StringReader(
                        "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\"}}\n" +
                        "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n" +
                        "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}\nnot json\n"), swOut);
                    string[] outLines = swOut.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    ok("mcp stdio lines", outLines.Length == 3 && outLines[0].Contains("2024-11-05") && outLines[1].Contains("\"id\":2") && outLines[2].Contains("-32700"),
                       string.Join(" | ", outLines));
                }
                finally { Mcp.RootDir = oldRoot; try { Directory.Delete(mroot, true); } catch { } }

                // 되돌리기 (rev2 상태로) — 새 회차로 남는다
                d2.RevertTo(2);
                // Reverting adds a new rev 5 holding rev 2's text, with a note naming rev 2; no
                // existing revision is removed.
                ok("revert → rev5 = rev2 text", d2.Rev == 5 && d2.Text == d2.ReadRev(2) && d2.RevInfoOf(5).Note.Contains("rev 2"));
                d2.Seal();
                // te keeps rev 2's text, which becomes rev 1 after the deletion below.
                string te = d2.ReadRev(2);

                // 회차 지우기 — 뒤의 번호가 하나씩 당겨진다
                d2.DeleteRev(1);
                // Deleting rev 1 moves revisions 2–5 down to 1–4 and removes the rev 5 file. The
                // revert note is rewritten to the new number, "rev 1로 되돌림".
                bool td = d2.Rev == 4
                    && string.Join(",", d2.Revs.Select(x => x.N)) == "1,2,3,4"
                    && d2.ReadRev(1) == te
                    && !File.Exists(d2.RevPath(5));
                ok("delete rev1 → renumber", td && d2.RevInfoOf(4).Note == "rev 1로 되돌림",
                   $"rev{d2.Rev} [{string.Join(",", d2.Revs.Select(x => x.N))}] note={d2.RevInfoOf(4)?.Note} r5={File.Exists(d2.RevPath(5))}");
                bool cannot = false;
                // Deleting the current revision throws InvalidOperationException and leaves the
                // list unchanged.
                try { d2.DeleteRev(d2.Rev); } catch (InvalidOperationException) { cannot = true; }
                ok("cannot delete current rev", cannot && d2.Revs.Count == 4);
                // 지운 회차 파일은 rev 폴더에 남지 않는다
                ok("deleted rev sent to recycle bin (not left in folder)",
                   Directory.GetFiles(d2.RevDir, "*_rev*").Length == 0 && Directory.GetFiles(d2.RevDir, "r*.txt").Length == 4,
                   string.Join(",", Directory.GetFiles(d2.RevDir).Select(Path.GetFileName)));
                // 다시 읽어도 지운 뒤의 번호가 그대로다
                d2.LoadRevs();
                // LoadRevs rereads the list from storage, proving the renumbering was saved.
                ok("delete rev saved in revs.json", string.Join(",", d2.Revs.Select(x => x.N)) == "1,2,3,4");
                // 지운 뒤에 고치면 rev 5가 된다
                ok("next edit after delete → rev5", d2.BeginEdit() && d2.Rev == 5);
                // The next edit after the deletion opens rev 5, one past the new last number.
                d2.Save(d2.Text + "\n\n 지운 뒤 고침.");
                d2.Seal();

                // 바깥에서 만든 파일을 트리에 들인다
                Directory.CreateDirectory(Path.Combine(work, "원고", "2부"));
                File.WriteAllText(Path.Combine(work, "원고", "2부", "5화.txt"), "5화 바깥에서 만든 회차\r\n\r\n 내용.", new UTF8Encoding(false));
                Directory.CreateDirectory(Path.Combine(work, "자료", "인물"));
                File.WriteAllText(Path.Combine(work, "자료", "인물", "새인물.txt"), "도윤\r\n\r\n- 나이: 스물", new UTF8Encoding(true));   // BOM 붙여 저장
                // Files created outside the program are adopted: a manuscript file inside a new
                // subfolder, and a material file saved with a BOM, whose title must still read
                // "도윤". A second call finds nothing new.
                bool adopted = w2.AdoptNewFiles();
                Node folder2 = w2.Manuscript.Children.FirstOrDefault(c => !c.IsDoc && c.Name == "2부");
                ok("adopt manuscript in folder", adopted && folder2 != null && folder2.Children.Count == 1
                   && folder2.Children[0].Doc.Title == "5화 바깥에서 만든 회차");
                Node matNode = w2.Group("인물").Children.FirstOrDefault();
                ok("adopt material in group (BOM ok)", matNode != null && matNode.Doc.Title == "도윤", matNode != null ? matNode.Doc.Title : null);
                ok("adopt no repeat", !w2.AdoptNewFiles());

                // work.json을 바깥에서 고치면 열어 둔 트리에 반영된다
                System.Threading.Thread.Sleep(1100);   // 같은 초 안의 고침은 가늠하지 않는다
                // Rewrites the title by plain text replacement, which depends on SaveJson writing
                // exactly "\"title\": \"시험 작품\"". The reload must keep the same Doc object d2.
                string j0 = File.ReadAllText(w2.JsonPath, Encoding.UTF8).Replace("\"title\": \"시험 작품\"", "\"title\": \"바뀐 작품\"");
                File.WriteAllText(w2.JsonPath, j0, new UTF8Encoding(false));
                ok("reload tree on json change", w2.ReloadTreeIfChanged() && w2.Title == "바뀐 작품"
                   && w2.AllDocs().Any(x => x == d2), "");

                // 정리함: 폴더 넣기 · 휴지통
                Node fol = w2.AddFolder(w2.Manuscript, "1부", -1);
                // Move returns false for a group and for a folder moved into itself; a document
                // can be moved into a folder at index 0.
                ok("move into folder", w2.Move(d2.Node, fol, 0) && d2.Node.Parent == fol);
                ok("cannot move group", !w2.Move(w2.Group("설정"), w2.Manuscript, 0));
                ok("cannot move folder into itself", !w2.Move(fol, fol, 0));
                // Restore sends a trashed document back to the manuscript root, not to the folder
                // it left.
                w2.ToTrash(d2.Node);
                ok("to trash", d2.Node.Parent == w2.Trash);
                w2.Restore(d2.Node);
                ok("restore to manuscript", d2.Node.Parent == w2.Manuscript);

                // 휴지통은 닫힌 채로 두고, 비우면 파일까지 지운다
                ok("trash starts closed", !w2.Trash.Open);
                Doc d5 = w2.AddDoc(w2.Manuscript, "버릴 회차\n\n 지울 글.");
                d5.BeginEdit();
                d5.Save(d5.Text + " 더.");
                d5.Seal();                                // rev 1
                string d5File = d5.FullPath, d5Revs = d5.RevDir;
                w2.ToTrash(d5.Node);
                ok("to trash keeps closed", !w2.Trash.Open && w2.Trash.Children.Count == 1);
                // EmptyTrash returns the number of items removed and deletes each document's file
                // and revision folder as well.
                int emptied = w2.EmptyTrash();
                ok("empty trash", emptied == 1 && w2.Trash.Children.Count == 0 && !File.Exists(d5File)
                   && !Directory.Exists(d5Revs) && !w2.AllDocs().Contains(d5) && !Directory.GetFiles(Path.GetDirectoryName(d5File)).Any(f => Path.GetFileName(f).StartsWith("버릴 회차")),
                   $"n={emptied} file={File.Exists(d5File)} rev={Directory.Exists(d5Revs)}");

                // 다음 회차 제목
                ok("next episode title", w2.NextEpisodeTitle(w2.Manuscript) == "6화", w2.NextEpisodeTitle(w2.Manuscript));
                // 저장 뒤 다시 읽기
                w2.SaveJson();
                // After reload, the first document is still rev 0 with no revisions, and the
                // document count, title and folder survive the round trip.
                Work wr = Work.Load(work, readOnly: false);
                Doc d1b = wr.AllDocs().FirstOrDefault(x => x.Id == d1.Id);
                ok("new doc stays rev 0 after reload", d1b != null && d1b.Rev == 0 && d1b.Revs.Count == 0 && d1b.BeginEdit() && d1b.Rev == 1, $"rev{d1b?.Rev}");
                ok("json round trip", wr.AllDocs().Count() == w2.AllDocs().Count()
                   && wr.Title == "바뀐 작품"
                   && wr.Manuscript.Children.Any(c => c.Name == "1부"),
                   $"docs {wr.AllDocs().Count()}/{w2.AllDocs().Count()} title={wr.Title} ms={string.Join(",", wr.Manuscript.Children.Select(c => c.IsDoc ? c.Doc.Title : c.Name))}");

                // TextOps
                var c1 = TextOps.Count("제목입니다\n\n 가 나\t다\n😀");
                // The title line and line breaks are not counted, and the emoji counts once. The
                // body " 가 나\t다" plus the emoji gives 7 in total and 4 without spaces.
                ok("count with/without", c1.total == 7 && c1.nospace == 4, $"{c1.total}/{c1.nospace}");
                ok("title of", TextOps.TitleOf("  3화 비 오는 골목 \n본문") == "3화 비 오는 골목" && TextOps.TitleOf("") == "(제목 없음)");

                // 들여쓰기 추가/제거 — 제목줄·빈 줄은 건드리지 않는다
                string txt = "제목\n\n첫 줄\n 둘째 줄\n\n셋째";
                string indented = TextOps.Indent(txt, 1, 5, true, out int chAdded);
                ok("indent add (skip title/blank)", indented == "제목\n\n 첫 줄\n  둘째 줄\n\n 셋째" && chAdded == 3, indented.Replace("\n", "|"));
                string removed = TextOps.Indent(indented, 1, 5, false, out int chRemoved);
                ok("indent remove", removed == txt && chRemoved == 3, removed.Replace("\n", "|"));

                // 회차 사이 비교 (문단 단위)
                var (oi, ni) = LineDiff.Mark(
                    new[] { "제목", "", "가", "나", "다" },
                    new[] { "제목", "", "가", "나2", "다", "라" });
                // Lines are flagged by paragraph: old "나" and new "나2" differ, and new "라" is
                // added; the unchanged lines are not flagged.
                ok("diff", !oi[2] && oi[3] && !oi[4] && ni[3] && !ni[4] && ni[5]);

                // 찾기/바꾸기
                ok("find wrap", TextOps.Find("abcabc", "a", 4, true, true) == 0 && TextOps.Find("abcabc", "c", 2, false, true) == 5);
                // The expected indexes show wrapping: "a" from 4 with true returns 0, and "c" from
                // 2 with false returns 5, the last match. ReplaceAll reports two replacements.
                ok("replace all", TextOps.ReplaceAll("모모와 모모", "모모", "나비", true, out int rc) == "나비와 나비" && rc == 2);

                // 큰 글에서도 빠른지
                string big = "제목\n\n" + string.Join("\n\n", Enumerable.Range(0, 3000).Select(i => " 문단 " + i + " 비가 그친 아침이었다. 하린은 우산을 접고 골목 끝에 섰다."));
                // Counting 3000 paragraphs and diffing them must finish within 3000 ms, with
                // exactly one new line flagged as changed.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                (int n, int wCount) = TextOps.Count(big);
                bool[] flags = LineDiff.Mark(TextOps.Lines(big), TextOps.Lines(big.Replace("문단 1500 ", "문단 1500 고침 "))).newOnly;
                sw.Stop();
                ok("big text fast", sw.ElapsedMilliseconds < 3000 && flags.Count(x => x) == 1, $"{sw.ElapsedMilliseconds}ms chars={n}");
            }
            catch (Exception ex) { ok("exception", false, ex.ToString().Replace("\r\n", " | ")); }
            finally
            {
                // Deletes the temp parent folder, so the work and anything left beside it are
                // removed even after an exception.
                try { Directory.Delete(Path.GetDirectoryName(work), true); } catch { }
            }

            // The last line is "ALL OK" or "FAILED n". It goes to the log file when "log=" was
            // given, otherwise to the console, and bad becomes the exit code.
            sb.AppendLine(bad == 0 ? "ALL OK" : $"FAILED {bad}");
            if (logPath != null) File.WriteAllText(logPath, sb.ToString(), new UTF8Encoding(false));
            else Console.Write(sb.ToString());
            return bad;
        }
    }
}
