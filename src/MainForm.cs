/*
 * Builds and runs the main editing window of a writing tool. The left side holds two trees of one
 * work folder, center holds the document editor with an optional side-by-side view of an earlier
 * revision, and right holds a phone-width preview or a second editor for reference documents. Two
 * DocBinding objects own what is open: mainB drives the center editor and matB the right-hand
 * editor. Their Saved, RevOpened, Edited and SaveFailed events become header, tree and status
 * updates. Debounce timers defer counting, preview, caret and diff work, a 2-second timer polls
 * for outside file changes, and a 60 ms poll keeps the editor, the old-revision editor and the
 * phone scrolled together. Shared state (work, compareRev, focusOn and the cmp arrays) is set by
 * the open, compare and focus-mode methods and read by the display and sync methods. The
 * constructor builds controls before bindings, OnLoad places the window and opens a work, and
 * OnShown starts the first-run dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text;

namespace ZalvaVex
{
    class MainForm : Form
    {
        private readonly Settings settings;
        /// <summary>
        /// Collects labelled error texts from opening, saving, closing and the outside-change poll;
        /// the list is handed to ReportForm and is never shown on its own.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// The open work, or null when none is open; tree menus, new-document commands and most
        /// display refreshes check it before touching documents.
        /// </summary>
        private Work work;

        // 위
        private Panel toolbar;
        private RoundButton btnWork, btnNewDoc, btnNewFolder, btnSave, btnIndentAdd, btnIndentRemove, btnFocus, btnCompare, btnFind, btnParaNum, btnRight, btnReport, btnSettings;
        // 가운데
        private SplitContainer split1, split2, leftSplit, centerSplit;
        /// <summary>
        /// NewDoc and NewFolder insert into whichever tree was last entered; when it is null they
        /// fall back to the manuscript tree.
        /// </summary>
        private WorkTree matTree, msTree, lastTree; // lastTree=마지막 포커스
        private Panel centerHead, compareBar, compareLegend, oldHead, newHead, edHost, edClip, oldHost;
        private Label lblTitle, lblPath, lblRev, lblOld, lblNewInfo, lblOldHead, lblNewHead;
        private LinkLabel lnkOldRev, lnkRevert, lnkCloseCompare, lnkDeleteRev;
        private Label lblOldInfo;
        private PlainEditor ed, oldEd;
        private DocBinding mainB;
        private ParaGutter gutter, oldGutter;
        /// <summary>
        /// Rev number shown on the left of the compare view, or -1 when compare is closed; every
        /// compare-related check tests it with &gt; 0.
        /// </summary>
        private int compareRev = -1;
        private Panel emptyPane;
        private Label emptyBig, emptySmall;
        private RoundButton emptyBtn;
        /// <summary>
        /// Alignment data built by UpdateCompareMarks and read by SyncOld. cmpMap maps each
        /// current-text line index to an old-text line index, and the Starts arrays hold the
        /// character offset where each line begins; CloseCompare nulls these three so SyncOld
        /// stops.
        /// </summary>
        private int[] cmpMap, cmpNewStarts, cmpOldStarts;
        private string[] cmpNewLines, cmpOldLines;
        /// <summary>
        /// Set while SyncOld moves the old editor, so a nested call made during that scroll returns
        /// at once.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Last scroll position PollScroll saw; starting at (-1,-1) makes the first poll count as a
        /// change, and EditorFollowPhone writes it so its own scroll is not echoed back to the
        /// phone.
        /// </summary>
        private Point lastEdScroll = new Point(-1, -1);
        /// <summary>
        /// When this environment variable holds a path, SyncOld appends the top non-blank line of
        /// each compare editor there after every sync.
        /// </summary>
        private static readonly string SyncLog = Environment.GetEnvironmentVariable("IZ_TEST_SYNCLOG");
        private static readonly Color OldColor = Color.FromArgb(253, 226, 226);
        private static readonly Color NewColor = Color.FromArgb(222, 244, 226);
        /// <summary>
        /// Polls the editor scroll position every 60 ms, because not every way of scrolling raises
        /// VScroll.
        /// </summary>
        private System.Windows.Forms.Timer scrollPoll = new System.Windows.Forms.Timer { Interval = 60 };
        // 오른쪽
        private Panel rightHost, phonePane, matPane, matHost;
        private RoundButton btnRightClose;
        private RoundButton tabPhone, tabMat;
        private RoundButton btnPhoneFull;
        private PhoneView phone;
        private Label lblPhoneInfo, lblMatHint;
        private RoundButton btnMatPick;
        private PlainEditor matEd;
        private DocBinding matB;
        // 아래
        private StatusBar status;
        /// <summary>
        /// Runs WatchOutside every 2 seconds once OnLoad starts it.
        /// </summary>
        private System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Restarted on every edit, so counts and the phone preview refresh 250 ms after typing
        /// pauses rather than per keystroke.
        /// </summary>
        private System.Windows.Forms.Timer lazy = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// Same restart-on-edit debounce for the line diff, at 600 ms, and started only while
        /// compare is open.
        /// </summary>
        private System.Windows.Forms.Timer lazyCompare = new System.Windows.Forms.Timer { Interval = 600 };
        private System.Windows.Forms.Timer lazyCaret = new System.Windows.Forms.Timer { Interval = 120 };
        /// <summary>
        /// Guards WatchOutside against overlapping runs while a previous check is still inside its
        /// try block.
        /// </summary>
        private bool watching;

        // 집중 모드
        private bool focusOn;
        private Panel focusTop, focusBottom;
        private Label focusTitle, focusHint, focusCount;
        /// <summary>
        /// Border style, state and normal-size bounds saved on entering focus mode, so leaving it
        /// can put the window back exactly.
        /// </summary>
        private FormBorderStyle prevBorder;
        private FormWindowState prevState;
        private Rectangle prevBounds;
        private FindForm find;
        /// <summary>
        /// Lock handle from Work.TryLock held while a work is open; OpenWork swaps it and
        /// OnFormClosing and ChangeRoot dispose it before the folder is released or moved.
        /// </summary>
        private FileStream workLock;
        private LinkLabel lnkPhoneLight;

        public MainForm(Settings s)
        {
            settings = s;
            // The theme is resolved from the saved mode before Build, and the controls are created
            // afterwards.
            Theme.Set(Theme.Resolve(settings.ThemeMode));
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "ZalvaVex";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.White;
            KeyPreview = true;
            MinimumSize = new Size(900, 560);
            StartPosition = FormStartPosition.Manual;
            // Build creates every control; the bindings below wrap ed and matEd, so they must come
            // after it.
            Build();
            ResumeLayout(false);
            PerformLayout();
            Shot.Attach(this, new Size(1400, 860));

            // ─── 글
            mainB = new DocBinding(ed);
            mainB.Saved += b => OnSaved(b);
            mainB.RevOpened += b => OnRevOpened(b);
            // Each edit stops and restarts the debounce timers, so they fire only after a pause;
            // the status text turns to the editing state right away.
            mainB.Edited += b => { lazy.Stop(); lazy.Start(); if (compareRev > 0) { lazyCompare.Stop(); lazyCompare.Start(); } status.SaveState = "고치는 중"; status.SaveColor = AppInfo.Accent; status.Invalidate(); };
            mainB.SaveFailed += (b, ex) => SaveFailed(b, ex);
            // ─── 자료
            matB = new DocBinding(matEd);
            matB.Saved += b => OnSaved(b);
            // Unlike the center binding, a new rev in the right-hand editor only refreshes its
            // tree entry; the header describes the center document only.
            matB.RevOpened += b => matTree.RefreshDoc(b.Doc);
            matB.SaveFailed += (b, ex) => SaveFailed(b, ex);
            ed.CaretMoved += (o, e) => { lazyCaret.Stop(); lazyCaret.Start(); };
            // While an IME composition is open the handler returns without stopping the timer, so
            // it keeps ticking every 250 ms until the composition ends.
            lazy.Tick += (o, e) => { if (ed.Composing) return; lazy.Stop(); UpdateCounts(); UpdatePhone(); };
            // The caret follows once the preview holds the text the caret is in: while lazy still
            // waits to hand it on, this timer keeps ticking and retries.
            lazyCaret.Tick += (o, e) => { if (ed.Composing || lazy.Enabled) return; lazyCaret.Stop(); if (rightHost.Visible && phonePane.Visible) { phone.Follow(ed.CaretLine); PhoneCaret(); } };
            ed.GotFocus += (o, e) => PhoneCaret();
            ed.LostFocus += (o, e) => PhoneCaret();
            // Same composition guard as the lazy timer: diff marks wait until a composition is
            // finished.
            lazyCompare.Tick += (o, e) => { if (ed.Composing) return; lazyCompare.Stop(); UpdateCompareMarks(); };
            // Outside-change checks are skipped while either editor is composing, since a reload
            // would replace the text under the composition.
            watch.Tick += (o, e) => { if (ed.Composing || matEd.Composing) return; WatchOutside(); };
            scrollPoll.Tick += (o, e) => PollScroll();
            // VScroll gives an immediate sync; the polling timer started next catches scrolls that
            // raise no VScroll.
            ed.VScroll += (o, e) => PollScroll();
            scrollPoll.Start();
            // Applies fonts, spacing, gutters and button looks from settings now that all controls
            // and bindings exist.
            ApplySettings();
            Theme.Attach(this);
            // Theme.Changed is detached again in OnFormClosing.
            Theme.Changed += OnThemeChanged;
            UpdatePhoneLightLink();
        }

        /// <summary>
        /// The link shows only in the dark theme, and its text names what clicking will do. When
        /// the phone is excluded from the dark theme, the text offers to darken it; otherwise it
        /// offers the light view.
        /// </summary>
        void UpdatePhoneLightLink()
        {
            lnkPhoneLight.Visible = Theme.Dark;
            lnkPhoneLight.Text = Theme.ExcludePhone ? "어둡게 보기" : "흰 화면으로 보기";
            tip.SetToolTip(lnkPhoneLight, Theme.ExcludePhone
                ? "휴대폰 미리보기도 어두운 화면으로"
                : "어두운 화면에서도 휴대폰 미리보기는 흰 화면으로 (설정에서도 바꿀 수 있음)");
        }

        /// <summary>
        /// Flips the stored choice, mirrors it into Theme.ExcludePhone, persists it and repaints
        /// the phone so the change shows at once.
        /// </summary>
        void TogglePhoneLight()
        {
            settings.PhoneLight = !settings.PhoneLight;
            Theme.ExcludePhone = settings.PhoneLight;
            settings.Save();
            UpdatePhoneLightLink();
            phone.Invalidate();
        }

        /// <summary>
        /// Repaints everything for the new colors. Compare marks are rebuilt because MarkLines
        /// received colors already passed through Theme.C at marking time.
        /// </summary>
        void OnThemeChanged(object o, EventArgs e)
        {
            if (IsDisposed) return;
            UpdatePhoneLightLink(); Invalidate(true); gutter.Invalidate(); oldGutter.Invalidate();
            // Skipped while composing; the lazyCompare timer redraws the marks after the next
            // edit.
            if (compareRev > 0 && !ed.Composing) UpdateCompareMarks();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // After the base handling, a message with this id whose lParam carries a string is
            // checked, and only when the theme mode is "auto".
            if (m.Msg == 0x001A && m.LParam != IntPtr.Zero && settings.ThemeMode == "auto")
            {
                string s = null;
                // A failed string read leaves s null, so the message is ignored.
                try { s = Marshal.PtrToStringUni(m.LParam); } catch { }
                if (s == "ImmersiveColorSet" && IsHandleCreated)
                    BeginInvoke(new Action(() => Theme.Set(Theme.Resolve(settings.ThemeMode))));
            }
        }

        /// <summary>
        /// Builds the full control tree and wires the button handlers without loading any data.
        /// WinForms docks controls from the back of the z-order forward, so each Fill child is
        /// brought to front to be docked last and take the space its Top, Bottom and Right siblings
        /// leave.
        /// </summary>
        void Build()
        {
            // ═══════════ 위 도구 한 줄 ═══════════
            toolbar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White, Padding = new Padding(12, 9, 12, 7) };
            toolbar.Paint += (o, e) => { using (Pen p = new Pen(Theme.C(AppInfo.Line))) e.Graphics.DrawLine(p, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); };
            FlowLayoutPanel left = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Margin = new Padding(0) };
            FlowLayoutPanel right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Color.White, FlowDirection = FlowDirection.LeftToRight };
            // The work button starts 220 wide with text on the left; FitToolbar later narrows it
            // and the group margins when the window is too narrow.
            btnWork = Ui.ToolButton("작품: -", 220); btnWork.Margin = new Padding(0, 0, 14, 0); btnWork.TextAlign = ContentAlignment.MiddleLeft;
            btnNewDoc = Ui.ToolButton("+ 새 문서", 96);
            btnNewFolder = Ui.ToolButton("+ 새 폴더", 96);
            btnSave = Ui.ToolButton("저장 (Ctrl+S)", 116); btnSave.Look = ButtonLook.Outline; btnSave.Margin = new Padding(0, 0, 14, 0);
            btnIndentAdd = Ui.ToolButton("들여쓰기 +", 100);
            btnIndentRemove = Ui.ToolButton("들여쓰기 −", 100); btnIndentRemove.Margin = new Padding(0, 0, 14, 0);
            btnFocus = Ui.ToolButton("집중 모드", 90);
            btnCompare = Ui.ToolButton("이전 버전", 90);
            btnFind = Ui.ToolButton("찾기·바꾸기", 100);
            btnParaNum = Ui.ToolButton("단락 번호", 84);
            btnRight = Ui.ToolButton("미리보기", 80);
            btnReport = Ui.ToolButton("오류 신고", 84); btnReport.Look = ButtonLook.Outline;
            btnSettings = Ui.ToolButton("설정", 64); btnSettings.Margin = new Padding(0);
            left.Controls.AddRange(new Control[] { btnWork, btnNewDoc, btnNewFolder, btnSave, btnIndentAdd, btnIndentRemove, btnFocus, btnCompare, btnFind, btnParaNum, btnRight });
            right.Controls.AddRange(new Control[] { btnReport, btnSettings });
            toolbar.Controls.Add(left); toolbar.Controls.Add(right);
            // toolLeft is kept so OnLoad can fit the toolbar once the handle exists.
            left.BringToFront(); toolLeft = left;
            left.Resize += (o, e) => FitToolbar(left);

            // A fresh menu is built on every click, so the list of works reflects the folder at
            // that moment; NewMenu disposes it after it closes.
            btnWork.Click += (o, e) => WorkMenu().Show(btnWork, new Point(0, btnWork.Height));
            btnNewDoc.Click += (o, e) => NewDoc();
            btnNewFolder.Click += (o, e) => NewFolder();
            btnSave.Click += (o, e) => SaveNow();
            btnIndentAdd.Click += (o, e) => IndentChange(true);
            btnIndentRemove.Click += (o, e) => IndentChange(false);
            btnFocus.Click += (o, e) => SetFocusMode(true);
            // One button both opens compare with the most recent earlier rev and closes it.
            btnCompare.Click += (o, e) => { if (compareRev > 0) CloseCompare(); else OpenCompare(-1); };
            btnFind.Click += (o, e) => ShowFind();
            btnParaNum.Click += (o, e) => ToggleParaNum();
            // Passing the current hidden flag toggles the pane: hidden becomes shown and shown
            // becomes hidden.
            btnRight.Click += (o, e) => SetRightShown(settings.RightHidden);
            btnReport.Click += (o, e) => ShowReport();
            btnSettings.Click += (o, e) => ShowSettings();

            tip.SetToolTip(btnSave, "글은 쉬면 저절로 저장됩니다(자동 저장). 지금 바로 저장하려면 누르세요.");
            tip.SetToolTip(btnIndentAdd, "고른 줄(없으면 문서 전체) 앞에 띄어쓰기 1칸. 제목 줄·빈 줄은 그대로");
            tip.SetToolTip(btnIndentRemove, "고른 줄(없으면 문서 전체) 앞 띄어쓰기 1칸 빼기");
            tip.SetToolTip(btnFocus, "글만 보이게 (F11, 나가기 Esc)");
            tip.SetToolTip(btnCompare, "가운데를 반으로 나눠 왼쪽에 이전 rev, 오른쪽에 지금 글");
            tip.SetToolTip(btnRight, "오른쪽 휴대폰 미리보기·자료 창 켜기/끄기 (F12) · 끄면 글 창이 넓어짐");
            tip.SetToolTip(btnParaNum, "문단마다 왼쪽에 번호 보이기/감추기 (Ctrl+L) · 화면에만 보이고 글에는 안 들어감");

            // ═══════════ 왼쪽: 자료 위 · 원고 아래 ═══════════
            matTree = new WorkTree { Dock = DockStyle.Fill, IsManuscript = false, BackColor = Color.White };
            msTree = new WorkTree { Dock = DockStyle.Fill, IsManuscript = true, BackColor = Color.White };
            // Each tree records itself as lastTree when entered. A drag move saves the structure
            // first and then rebuilds both trees, since a node may cross between them.
            foreach (WorkTree t in new[] { matTree, msTree })
            {
                t.Enter += (o, e) => lastTree = t;
                t.DocClicked += d => OnTreeDoc(t, d);
                t.RevClicked += (d, n) => OnTreeRev(d, n);
                t.NodeMenu += (n, p) => TreeMenu(t, n).Show(t, p);
                t.Moved += () => { SaveJson(); RebuildTrees(); };
                t.Font = Ui.Font;
            }
            // Horizontal split: reference documents on top, manuscript below.
            leftSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = AppInfo.Line, SplitterWidth = 5 };
            leftSplit.Panel1.Controls.Add(TreePane("자료", matTree, () => NewInTree(matTree)));
            leftSplit.Panel2.Controls.Add(TreePane("원고", msTree, () => NewInTree(msTree)));

            // ═══════════ 가운데: 이전 버전 + 지금 글을 세로로 나눔 ═══════════
            ed = new PlainEditor { Dock = DockStyle.None };
            // 바깥 틀: 글씨 크기와 무관하게 바깥 여백을 일정하게
            edHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(36, 22, 18, 6) };
            edClip = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            edClip.Controls.Add(ed);
            // The gutter is placed by LayoutEd at the clip's left edge; its visibility follows the
            // paragraph-number setting there.
            gutter = new ParaGutter(ed) { BackColor = Color.White, Visible = false };
            edClip.Controls.Add(gutter);
            edClip.Resize += (o, e) => LayoutEd();
            edHost.Controls.Add(edClip);
            // 작품·회차가 하나도 없을 때 안내 + 만들기 버튼
            emptyPane = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            emptyBig = new Label { AutoSize = true, Font = Ui.BigBold, ForeColor = AppInfo.Navy, BackColor = Color.White };
            emptySmall = new Label { AutoSize = true, ForeColor = AppInfo.Dim, BackColor = Color.White, MaximumSize = new Size(520, 0) };
            emptyBtn = new RoundButton { Text = "+ 새 작품", Size = new Size(150, 40), Look = ButtonLook.Accent, Font = Ui.BigBold };
            emptyBtn.Click += (o, e) => EmptyAction();
            emptyPane.Controls.AddRange(new Control[] { emptyBig, emptySmall, emptyBtn });
            emptyPane.Resize += (o, e) => LayoutEmpty();
            edHost.Controls.Add(emptyPane); emptyPane.BringToFront();
            // Padding depends on host width in focus mode, so every resize re-lays the editor.
            edHost.Resize += (o, e) => LayoutEditorPadding();
            // Column headers stay hidden until OpenCompare shows them.
            newHead = HeadPanel(out lblNewHead, Color.White); lblNewHead.Font = Ui.Bold; lblNewHead.ForeColor = AppInfo.Navy;
            Panel newSide = new Panel { Dock = DockStyle.Fill };
            newSide.Controls.Add(edHost); newSide.Controls.Add(newHead); edHost.BringToFront();

            oldEd = new PlainEditor { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(250, 250, 251) };
            oldHost = new Panel { Dock = DockStyle.Fill, BackColor = oldEd.BackColor, Padding = new Padding(18, 14, 12, 6) };
            oldHost.Controls.Add(oldEd);
            // The old editor's gutter is docked left, and ApplySettings sets its visibility and
            // scaled width.
            oldGutter = new ParaGutter(oldEd) { Dock = DockStyle.Left, Width = 44, BackColor = oldEd.BackColor, Visible = false };
            oldHost.Controls.Add(oldGutter);
            oldEd.BringToFront();
            oldHead = HeadPanel(out lblOldHead, AppInfo.Panel); lblOldHead.ForeColor = AppInfo.Dim;
            Panel oldSide = new Panel { Dock = DockStyle.Fill };
            oldSide.Controls.Add(oldHost); oldSide.Controls.Add(oldHead); oldHost.BringToFront();

            // The old-revision side starts collapsed; OpenCompare expands it.
            centerSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 4, BackColor = AppInfo.Line, Panel1Collapsed = true };
            centerSplit.Panel1.Controls.Add(oldSide);
            centerSplit.Panel2.Controls.Add(newSide);
            centerSplit.Panel1.BackColor = centerSplit.Panel2.BackColor = Color.White;
            // While compare is open each resize resets the split to half. The width check skips
            // tiny sizes during layout.
            centerSplit.SizeChanged += (o, e) => { if (!centerSplit.Panel1Collapsed && centerSplit.Width > 100) centerSplit.SplitterDistance = centerSplit.Width / 2; };

            // 가운데 위 줄
            centerHead = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White, Padding = new Padding(18, 0, 18, 0) };
            centerHead.Paint += (o, e) => { using (Pen p = new Pen(Theme.C(AppInfo.Line))) e.Graphics.DrawLine(p, 0, centerHead.Height - 1, centerHead.Width, centerHead.Height - 1); };
            lblRev = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.FromArgb(100, 106, 116), TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 12, 0, 0) };
            FlowLayoutPanel head = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 11, 0, 0) };
            lblTitle = new Label { AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 0, 6, 0), AutoEllipsis = true, MaximumSize = new Size(560, 0) };
            lblPath = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0) };
            head.Controls.Add(lblTitle); head.Controls.Add(lblPath);
            centerHead.Controls.Add(head); centerHead.Controls.Add(lblRev); head.BringToFront();
            // rev 비교 막대
            compareBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White, Visible = false, Padding = new Padding(14, 0, 14, 0) };
            compareBar.Paint += (o, e) => { using (Pen p = new Pen(Theme.C(AppInfo.Line))) e.Graphics.DrawLine(p, 0, compareBar.Height - 1, compareBar.Width, compareBar.Height - 1); };
            FlowLayoutPanel cl = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 11, 0, 0) };
            FlowLayoutPanel cr = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, 11, 0, 0) };
            lblOld = new Label { Text = "이전 버전", AutoSize = true, Margin = new Padding(0, 0, 4, 0) };
            lnkOldRev = new LinkLabel { Text = "rev 1 ▾", AutoSize = true, Font = Ui.Bold, LinkColor = AppInfo.Navy, ActiveLinkColor = AppInfo.Navy, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 0, 4, 0) };
            lblOldInfo = new Label { AutoSize = true, ForeColor = Color.FromArgb(90, 96, 106), Margin = new Padding(0, 0, 10, 0) };
            lnkRevert = new LinkLabel { Text = "[이 버전으로 되돌리기]", AutoSize = true, LinkColor = AppInfo.Accent, ActiveLinkColor = AppInfo.AccentDark, LinkBehavior = LinkBehavior.HoverUnderline };
            lblNewInfo = new Label { AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
            lnkDeleteRev = new LinkLabel { Text = "[이 rev 지우기]", AutoSize = true, LinkColor = Color.FromArgb(110, 116, 126), ActiveLinkColor = AppInfo.Bad, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(10, 0, 0, 0) };
            lnkCloseCompare = new LinkLabel { Text = "[나란히 보기 닫기 ✕]", AutoSize = true, LinkColor = AppInfo.Accent, ActiveLinkColor = AppInfo.AccentDark, LinkBehavior = LinkBehavior.HoverUnderline };
            cl.Controls.AddRange(new Control[] { lblOld, lnkOldRev, lblOldInfo, lnkRevert, lnkDeleteRev });
            cr.Controls.AddRange(new Control[] { lblNewInfo, lnkCloseCompare });
            compareBar.Controls.Add(cl); compareBar.Controls.Add(cr);
            cl.BringToFront();
            lnkOldRev.LinkClicked += (o, e) => RevMenu().Show(lnkOldRev, new Point(0, lnkOldRev.Height));
            lnkRevert.LinkClicked += (o, e) => RevertToCompare();
            lnkDeleteRev.LinkClicked += (o, e) => DeleteCompareRev();
            lnkCloseCompare.LinkClicked += (o, e) => CloseCompare();
            compareLegend = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Color.FromArgb(250, 250, 251), Visible = false };
            compareLegend.Paint += PaintLegend;
            // 집중 모드용
            focusTop = new Panel { Dock = DockStyle.Top, Height = 40, Visible = false, Padding = new Padding(22, 0, 22, 0) };
            focusTitle = new Label { Dock = DockStyle.Left, AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
            focusHint = new Label { Dock = DockStyle.Right, AutoSize = true, Padding = new Padding(0, 12, 0, 0), Text = "Esc / F11 나가기 · 색은 [설정]에서", Cursor = Cursors.Hand };
            focusHint.Click += (o, e) => SetFocusMode(false);
            focusTop.Controls.Add(focusTitle); focusTop.Controls.Add(focusHint);
            focusBottom = new Panel { Dock = DockStyle.Bottom, Height = 40, Visible = false };
            focusCount = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            focusBottom.Controls.Add(focusCount);
            // The count label fills the bottom bar, so both paint the same picture from their own
            // size; the label's paint is what shows.
            focusBottom.Paint += PaintFocusBar;
            focusCount.Paint += PaintFocusBar;

            // Stack order in the center: focus bars, header and compare bar on top, legend at the
            // bottom, and the split filling the rest.
            Panel center = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            center.Controls.Add(centerSplit);
            center.Controls.Add(compareLegend);
            center.Controls.Add(compareBar);
            center.Controls.Add(centerHead);
            center.Controls.Add(focusTop);
            center.Controls.Add(focusBottom);
            centerSplit.BringToFront();

            // ═══════════ 오른쪽 ═══════════
            rightHost = new Panel { Dock = DockStyle.Fill, BackColor = AppInfo.Panel, Padding = new Padding(12, 10, 12, 8) };
            // Two equal tab columns plus an auto-sized third column for the close button.
            TableLayoutPanel tabs = new TableLayoutPanel { Dock = DockStyle.Top, Height = 40, ColumnCount = 3, Margin = new Padding(0), Padding = new Padding(0, 0, 0, 6) };
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabPhone = new RoundButton { Text = "휴대폰", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 3, 0) };
            tabMat = new RoundButton { Text = "자료", Dock = DockStyle.Fill, Margin = new Padding(3, 0, 0, 0) };
            tabs.Controls.Add(tabPhone, 0, 0); tabs.Controls.Add(tabMat, 1, 0);
            btnRightClose = new RoundButton { Text = "×", Dock = DockStyle.Fill, Look = ButtonLook.Tool, Width = 34, MinimumSize = new Size(34, 0), Margin = new Padding(6, 0, 0, 0), AccessibleName = "오른쪽 창 닫기" };
            btnRightClose.Click += (o, e) => SetRightShown(false);
            tabs.Controls.Add(btnRightClose, 2, 0);
            tabPhone.Click += (o, e) => SetRightTab("phone");
            tabMat.Click += (o, e) => SetRightTab("material");

            phonePane = new Panel { Dock = DockStyle.Fill };
            Panel phoneBar = new Panel { Dock = DockStyle.Top, Height = 26 };
            Label ptitle = new Label { Text = "휴대폰 미리보기", Dock = DockStyle.Left, AutoSize = true, Font = Ui.Bold, ForeColor = Color.FromArgb(70, 76, 86), Padding = new Padding(0, 5, 0, 0) };
            lblPhoneInfo = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = Color.FromArgb(70, 76, 86), Padding = new Padding(0, 5, 0, 0) };
            lnkPhoneLight = new LinkLabel { Dock = DockStyle.Right, AutoSize = true, Padding = new Padding(0, 5, 10, 0),
                LinkColor = AppInfo.Accent, ActiveLinkColor = AppInfo.AccentDark, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false };
            lnkPhoneLight.LinkClicked += (o, e) => TogglePhoneLight();
            phoneBar.Controls.Add(ptitle); phoneBar.Controls.Add(lblPhoneInfo); phoneBar.Controls.Add(lnkPhoneLight);
            phone = new PhoneView { Name = "phonePreview", AccessibleName = "휴대폰 미리보기 화면", Dock = DockStyle.Fill, Cursor = Cursors.IBeam };
            phone.SourceClicked += PhoneClicked;
            // Only scrolls the user makes in the phone move the editor; editor-driven phone
            // scrolls go the other way through PhoneFollowScroll.
            phone.UserScrolled += (o, e) => EditorFollowPhone();   // 손으로 스크롤 → 글 창이 따라감
            Panel phoneFoot = new Panel { Dock = DockStyle.Bottom, Height = 64 };
            Label hint = new Label
            {
                Text = "글을 누르면 그 자리에서 고침 · 글 창과 같이 스크롤",
                Dock = DockStyle.Top, Height = 22, ForeColor = AppInfo.Dim, Font = Ui.Small, TextAlign = ContentAlignment.MiddleCenter
            };
            btnPhoneFull = new RoundButton { Text = "휴대폰 전체 화면", Size = new Size(150, 32), Look = ButtonLook.Tool, Anchor = AnchorStyles.Top };
            Panel pfb = new Panel { Dock = DockStyle.Fill };
            pfb.Controls.Add(btnPhoneFull);
            // Keeps the full-screen button horizontally centered, 4 px from the top of its strip.
            pfb.Resize += (o, e) => btnPhoneFull.Location = new Point((pfb.Width - btnPhoneFull.Width) / 2, 4);
            phoneFoot.Controls.Add(pfb); phoneFoot.Controls.Add(hint);
            btnPhoneFull.Click += (o, e) => ShowPhoneFull(null);
            tip.SetToolTip(btnPhoneFull, "다른 것은 모두 감추고 휴대폰 화면만 크게 (스크롤 / 넘겨 보기)");
            phonePane.Controls.Add(phone); phonePane.Controls.Add(phoneBar); phonePane.Controls.Add(phoneFoot); phone.BringToFront();

            // Hidden at first; SetRightTab shows exactly one of phonePane and matPane.
            matPane = new Panel { Dock = DockStyle.Fill, Visible = false };
            btnMatPick = new RoundButton { Text = "자료 문서 고르기 ▾", Dock = DockStyle.Top, Height = 34, Look = ButtonLook.Tool, TextAlign = ContentAlignment.MiddleLeft };
            btnMatPick.Click += (o, e) => MaterialMenu().Show(btnMatPick, new Point(0, btnMatPick.Height));
            matEd = new PlainEditor { Dock = DockStyle.Fill, ReadOnly = true };
            matHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 12, 10, 6) };
            matHost.Controls.Add(matEd);
            lblMatHint = new Label { Dock = DockStyle.Bottom, Height = 40, ForeColor = AppInfo.Dim, Font = Ui.Small, Text = "왼쪽 트리의 자료 문서를 누르면 여기서 열림 · 여기서 바로 고칠 수도 있음(rev도 남음)", Padding = new Padding(2, 6, 2, 0) };
            Panel strip = new Panel { Dock = DockStyle.Top, Height = 6 };
            matPane.Controls.Add(matHost); matPane.Controls.Add(strip);
            matPane.Controls.Add(btnMatPick); matPane.Controls.Add(lblMatHint);
            matHost.BringToFront();

            rightHost.Controls.Add(phonePane); rightHost.Controls.Add(matPane); rightHost.Controls.Add(tabs);
            phonePane.BringToFront(); matPane.BringToFront();

            // ═══════════ 나누기 · 상태표시줄 ═══════════
            split2 = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel2, SplitterWidth = 4, BackColor = AppInfo.Line };
            split2.Panel1.Controls.Add(center);
            split2.Panel2.Controls.Add(rightHost);
            split1 = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, SplitterWidth = 4, BackColor = AppInfo.Line };
            split1.Panel1.Controls.Add(leftSplit); split1.Panel2.Controls.Add(split2);

            status = new StatusBar { Dock = DockStyle.Bottom, Height = 34 };
            // SetDocGoal returns at once when no document is open.
            status.GoalClicked += (o, e) => SetDocGoal(mainB.Doc);
            // Flips auto-indent, pushes it to all editors and the status bar through
            // ApplySettings, then persists.
            status.IndentClicked += (o, e) => { settings.AutoIndent = !settings.AutoIndent; ApplySettings(); settings.Save(); };

            Controls.Add(split1); Controls.Add(toolbar); Controls.Add(status);
            split1.BringToFront();
        }

        /// <summary>
        /// Wraps a tree with a header bar whose "+" label calls the given action; the tooltip is
        /// picked by comparing the title text.
        /// </summary>
        Panel TreePane(string title, WorkTree tree, Action add)
        {
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Color.White, Padding = new Padding(14, 0, 6, 0) };
            Label t = new Label { Text = title, Dock = DockStyle.Left, AutoSize = true, ForeColor = Color.FromArgb(100, 106, 116), Padding = new Padding(0, 9, 0, 0) };
            Label plus = new Label { Text = "+", Dock = DockStyle.Right, Width = 28, TextAlign = ContentAlignment.MiddleCenter, Font = Ui.BigBold, ForeColor = Color.FromArgb(110, 116, 126), Cursor = Cursors.Hand };
            plus.Click += (o, e) => add();
            tip.SetToolTip(plus, title == "자료" ? "자료 문서·폴더 만들기" : "새 회차 만들기");
            bar.Controls.Add(t); bar.Controls.Add(plus);
            p.Controls.Add(tree); p.Controls.Add(bar); tree.BringToFront();
            return p;
        }

        /// <summary>
        /// Returns a hidden, bottom-lined header strip and hands back its label through the out
        /// parameter for the caller to style and fill.
        /// </summary>
        Panel HeadPanel(out Label lbl, Color back)
        {
            Panel p = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = back, Padding = new Padding(16, 0, 10, 0), Visible = false };
            p.Paint += (o, e) => { using (Pen pen = new Pen(Theme.C(AppInfo.Line))) e.Graphics.DrawLine(pen, 0, p.Height - 1, p.Width, p.Height - 1); };
            lbl = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            p.Controls.Add(lbl);
            return p;
        }

        /// <summary>
        /// Draws a top rule and two legend entries. The local function Item captures x and advances
        /// it past each color box and its text, so entries flow left to right. At scale 1 the first
        /// box is a 12 px square at x=18, its text starts at x=36, and the next entry starts 18 px
        /// after that text.
        /// </summary>
        void PaintLegend(object o, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float k = Ui.K(this);
            using (Pen pen = new Pen(Theme.C(AppInfo.Line))) g.DrawLine(pen, 0, 0, compareLegend.Width, 0);
            int x = (int)(18 * k), h = compareLegend.Height;
            int s = (int)(12 * k);
            TextFormatFlags fl = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // 색 사각형 + 설명 한 항목을 그리고 다음 자리로
            void Item(Color c, Color line, string txt)
            {
                Rectangle box = new Rectangle(x, (h - s) / 2, s, s);
                using (SolidBrush b = new SolidBrush(Theme.C(c))) g.FillRectangle(b, box);
                using (Pen pen = new Pen(Theme.C(line))) g.DrawRectangle(pen, box);
                x += s + (int)(6 * k);
                Size sz = TextRenderer.MeasureText(g, txt, Ui.Small, new Size(9999, h), fl);
                TextRenderer.DrawText(g, txt, Ui.Small, new Rectangle(x, 0, sz.Width + 2, h), Theme.C(AppInfo.Dim), fl);
                x += sz.Width + (int)(18 * k);
            }
            Item(OldColor, Color.FromArgb(230, 160, 160), "이전 버전에만 있던 줄");
            Item(NewColor, Color.FromArgb(150, 210, 160), "새로 바뀐 줄 · 트리에서 다른 rev를 누르면 왼쪽이 그 rev로 바뀜");
        }

        /// <summary>
        /// Paints a centered row: counts text, a 170 px (scaled) progress track, then the goal
        /// text. With 2750 characters and a goal of 5500 the right text reads 50% and the fill
        /// covers half the track. Above the goal the percent goes past 100 while the fill is capped
        /// at the full track; with a goal of 0 it shows 0% and no fill.
        /// </summary>
        void PaintFocusBar(object o, PaintEventArgs e)
        {
            Control bar = (Control)o;
            Graphics g = e.Graphics;
            float k = Ui.K(this);
            g.Clear(settings.FocusBack);
            Doc d = mainB?.Doc;
            if (d == null) return;
            (int n, int sp) = TextOps.Count(ed.Text);
            int goal = d.EffectiveGoal;
            // Text color is moved 45% toward the background, giving a dimmed tone in any focus
            // color pair.
            Color fore = Blend(settings.FocusFore, settings.FocusBack, 0.45f);
            TextFormatFlags f = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            string left = TextOps.N(n) + "자 · 공백 제외 " + TextOps.N(sp) + "자";
            string right = "목표 " + TextOps.N(goal) + "자 " + (goal > 0 ? (int)Math.Round(100.0 * n / goal) + "%" : "0%");
            Size ls = TextRenderer.MeasureText(g, left, Ui.Font, new Size(9999, bar.Height), f);
            Size rs = TextRenderer.MeasureText(g, right, Ui.Font, new Size(9999, bar.Height), f);
            int barW = (int)(170 * k);
            int gapX = (int)(12 * k);
            int total = ls.Width + gapX + barW + gapX + rs.Width;
            int start = (bar.Width - total) / 2;
            int cy = bar.Height;
            TextRenderer.DrawText(g, left, Ui.Font, new Rectangle(start, 0, ls.Width + 2, cy), fore, f);
            start += ls.Width + gapX;
            // The track is at least 3 px tall even at small scales.
            int bh = Math.Max(3, (int)(5 * k));
            using (SolidBrush track = new SolidBrush(Blend(settings.FocusFore, settings.FocusBack, 0.82f)))
                g.FillRectangle(track, start, (cy - bh) / 2, barW, bh);
            using (SolidBrush fill = new SolidBrush(AppInfo.Accent))
                g.FillRectangle(fill, start, (cy - bh) / 2, (int)(barW * Math.Min(1.0, goal > 0 ? (double)n / goal : 0)), bh);
            start += barW + gapX;
            TextRenderer.DrawText(g, right, Ui.Font, new Rectangle(start, 0, rs.Width + 2, cy), fore, f);
        }

        /// <summary>
        /// Linear mix per channel: t=0 gives a, t=1 gives b. For black to white at t=0.45 each
        /// channel is (int)(255*0.45)=114. The result is opaque; alpha is not carried over.
        /// </summary>
        static Color Blend(Color a, Color b, float t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Restores saved bounds only when they are larger than 400x300 and overlap some screen's
        /// working area, clamping size and position into that area. With an area of 0..1920 and
        /// saved X=1800, W=1000, X becomes max(0, min(1800, 920)) = 920. Otherwise it centers a
        /// scaled 1440x880 window, no larger than the area minus 40 px. The maximized flag is
        /// applied last.
        /// </summary>
        void PlaceWindow()
        {
            Settings st = settings;
            Rectangle saved = new Rectangle(st.WinX, st.WinY, st.WinW, st.WinH);
            Screen scr = Screen.AllScreens.FirstOrDefault(x => x.WorkingArea.IntersectsWith(saved));
            if (st.WinW > 400 && st.WinH > 300 && scr != null)
            {
                Rectangle wa = scr.WorkingArea;
                int w = Math.Min(st.WinW, wa.Width), h = Math.Min(st.WinH, wa.Height);
                Bounds = new Rectangle(
                    Math.Max(wa.Left, Math.Min(st.WinX, wa.Right - w)),
                    Math.Max(wa.Top, Math.Min(st.WinY, wa.Bottom - h)),
                    w, h);
            }
            else
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                float k = Ui.K(this);
                Size size = new Size(Math.Min(wa.Width - 40, (int)(1440 * k)), Math.Min(wa.Height - 40, (int)(880 * k)));
                Bounds = new Rectangle(wa.X + (wa.Width - size.Width) / 2, wa.Y + (wa.Height - size.Height) / 2, size.Width, size.Height);
            }
            if (st.WinMax) WindowState = FormWindowState.Maximized;
        }

        // 어느 컨트롤의 핸들을 만들다 실패하는지 파일로 남김 (IZ_TEST_FIRSTCHANCE)
        void ProbeHandles()
        {
            // Does nothing unless the environment variable names a log file.
            string log = Environment.GetEnvironmentVariable("IZ_TEST_FIRSTCHANCE");
            if (string.IsNullOrEmpty(log)) return;
            StringBuilder sb = new StringBuilder();
            // Forces each control's handle to be created, depth first. A failure is logged with
            // the control's type/name path from the form, and its children are skipped through
            // continue.
            void Walk(Control c, int depth)
            {
                foreach (Control child in c.Controls)
                {
                    string path()
                    {
                        List<string> parts = new List<string>();
                        for (Control x = child; x != null && x != this; x = x.Parent)
                            parts.Add(x.GetType().Name + (string.IsNullOrEmpty(x.Name) ? "" : ":" + x.Name));
                        parts.Reverse();
                        return string.Join(" > ", parts.ToArray());
                    }
                    try { IntPtr h = child.Handle; }
                    catch (Exception ex)
                    {
                        sb.AppendLine(string.Format("FAIL depth={0} {1} bounds={2} visible={3} font={4} err={5} {6}",
                            depth, path(), child.Bounds, child.Visible, child.Font.SizeInPoints,
                            (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode, ex.Message));
                        continue;
                    }
                    Walk(child, depth + 1);
                }
            }
            sb.AppendLine(string.Format("probe dpi={0} form={1}", Ui.Dpi(this), Bounds));
            try { Walk(this, 1); }
            catch (Exception ex) { sb.AppendLine("probe error " + ex.Message); }
            sb.AppendLine("probe end");
            // Appends UTF-8 without a byte-order mark; a write error is ignored.
            try { File.AppendAllText(log, sb.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Runs once before the form is shown, in order: place the window, fit the toolbar, probe
        /// handles, restore splitter positions, set first-run flags, open a work, pick the
        /// right-hand tab, then start the outside-change timer.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Shot.On) PlaceWindow();
            FitToolbar(toolLeft);
            ProbeHandles();
            try
            {
                // Splitter widths are stored unscaled and multiplied by the current scale here;
                // OnFormClosing divides them back.
                split1.SplitterDistance = (int)(settings.LeftW * Ui.K(this));
                // With split2 1000 wide, RightW 360 at scale 1 and a 4 px splitter, the distance
                // is 1000-360-4 = 636; it never goes below 200.
                split2.SplitterDistance = Math.Max(200, split2.Width - (int)(settings.RightW * Ui.K(this)) - split2.SplitterWidth);
                // Tree split values of 80 or less count as unset and give 40% of the height. This
                // value is stored in raw pixels, unlike the widths.
                leftSplit.SplitterDistance = settings.TreeSplit > 80 ? settings.TreeSplit : (int)(leftSplit.Height * 0.4);
                split2.Panel2Collapsed = settings.RightHidden;
            }
            catch { }
            // Environment variables can force a first-run start or skip setup and tutorial.
            if (TestView == "firstrun") { settings.Setup = false; settings.TutorialDone = false; }
            else if (Environment.GetEnvironmentVariable("ZALVAVEX_ROOT") != null || Shot.On) { settings.Setup = true; settings.TutorialDone = true; }
            OpenStartWork();
            // The tab is set after the work opens so the phone preview receives the opened text.
            SetRightTab(settings.RightTab);
            // IZ_TEST_IME=ko → 시작할 때 한글 입력기로 (한글 조합에서 터지는 버그 재현용)
            if (Environment.GetEnvironmentVariable("IZ_TEST_IME") == "ko")
            {
                try
                {
                    InputLanguage il = InputLanguage.FromCulture(new CultureInfo("ko-KR"));
                    if (il != null) InputLanguage.CurrentInputLanguage = il;
                }
                catch { }
            }
            watch.Start();
        }

        static string TestView { get { return Environment.GetEnvironmentVariable("IZ_TEST_VIEW"); } }

        /// <summary>
        /// Gives the editor focus, then runs any environment-selected view. Setup dialogs are
        /// delayed 600 ms by a one-shot timer that disposes itself on its first tick, so they open
        /// over a painted window. The version check is skipped for screenshot and test runs.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            string info = Environment.GetEnvironmentVariable("IZ_TEST_INFO");
            if (!string.IsNullOrEmpty(info))
                try { File.WriteAllText(info, string.Format("dpi={0} device={1} size={2}x{3} screen={4}x{5}",
                        Ui.Dpi(this), Ui.DeviceDpi(this), Width, Height,
                        Screen.FromControl(this).WorkingArea.Width, Screen.FromControl(this).WorkingArea.Height)); } catch { }
            ed.Focus();
            RunTestView();
            if (!settings.TutorialDone || !settings.Setup)
            {
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 600 };
                t.Tick += (o, ev) => { t.Stop(); t.Dispose(); FirstRun(); };
                t.Start();
            }
            if (Shot.On || TestView != null) return;
            string v = await UpdateCheck.NewerVersionAsync();
            // The form may have closed during the await, hence the disposed check.
            if (v != null && !IsDisposed) Ui.ShowNewVersion(this, v);
        }

        // 스크린샷 자동 점검 (IZ_TEST_VIEW=compare | material | focus | phonefull | phonefull_page | settings | changeroot)
        void RunTestView()
        {
            // With a view name set, it opens a manuscript document chosen by title prefix, puts
            // the caret at its end and expands its tree node, then acts on the name.
            string v = TestView;
            if (string.IsNullOrEmpty(v)) return;
            Doc pick = work?.AllDocs().FirstOrDefault(d => d.IsManuscript && d.Title.StartsWith("3화"));
            if (pick != null) { OpenDoc(pick); ed.Select(Math.Max(0, ed.TextLength), 0); ed.ScrollToCaret(); msTree.NodeOf(pick)?.Expand(); }
            Doc mat = work?.AllDocs().FirstOrDefault(d => !d.IsManuscript && d.Title.StartsWith("하린"));
            switch (v)
            {
                case "compare":
                    if (mat != null) OpenMaterial(mat);
                    OpenCompare(2);
                    break;
                case "material":
                    if (mat != null) OpenMaterial(mat);
                    break;
                case "focus":
                    SetFocusMode(true);
                    break;
                case "phonefull":
                    settings.PhoneFullMode = "scroll";
                    ShowPhoneFull(PhoneMode.Scroll);
                    break;
                case "phonefull_page":
                    settings.PhoneFullMode = "page";
                    ShowPhoneFull(PhoneMode.Page);
                    break;
                case "settings":
                    ShowSettings();
                    break;
                case "changeroot":
                    // IZ_TEST_NEWROOT 폴더로 작품 폴더를 바꿈
                    string nr = Environment.GetEnvironmentVariable("IZ_TEST_NEWROOT");
                    if (!string.IsNullOrEmpty(nr))
                        this.BeginInvoke(new Action(() => ChangeRoot(settings.RootDir, nr, nr)));
                    break;
            }
        }

        // 작품은 작품 폴더의 하위 폴더 하나
        // ═══════════════ 시작 / 열기 ═══════════════
        void OpenStartWork()
        {
            if (!settings.Setup) { NoWork(); return; }
            string last = settings.LastWork;
            if (string.IsNullOrEmpty(last) || !Work.IsWork(last))
            {
                last = null;
                try { if (Directory.Exists(settings.RootDir)) last = Directory.GetDirectories(settings.RootDir).Where(Work.IsWork).OrderBy(x => x).FirstOrDefault(); }
                catch { }
            }
            if (last == null) { NoWork(); return; }
            OpenWork(last);
        }

        /// <summary>
        /// Closes both bindings and compare, clears the trees, and opens null in both bindings so
        /// the editors are empty before every display is refreshed.
        /// </summary>
        void NoWork()
        {
            mainB?.Close(); matB?.Close(); CloseCompare();
            work = null;
            matTree.Work = msTree.Work = null;
            RebuildTrees();
            mainB.Open(null, 0);
            matB.Open(null, 0);
            btnMatPick.Text = "자료 문서 고르기 ▾";
            UpdateWorkButton(); UpdateHeader(); UpdateCounts(); UpdatePhone();
        }

        /// <summary>
        /// Same first-work choice as OpenStartWork's fallback, used after setup and after a root
        /// change.
        /// </summary>
        void OpenFirstInRoot()
        {
            string first = null;
            try { if (Directory.Exists(settings.RootDir)) first = Directory.GetDirectories(settings.RootDir).Where(Work.IsWork).OrderBy(x => x).FirstOrDefault(); }
            catch { }
            if (first != null) { OpenWork(first); return; }
            NoWork();
        }

        /// <summary>
        /// The tutorial runs before folder setup when both are pending.
        /// </summary>
        void FirstRun()
        {
            if (IsDisposed) return;
            if (!settings.TutorialDone) ShowTutorial();
            if (!settings.Setup) FolderSetup();
        }

        /// <summary>
        /// Targets are lambdas, so the tutorial reads each control when the step is shown, not when
        /// the list is built.
        /// </summary>
        List<TutorialForm.Step> TutorialSteps()
        {
            return new List<TutorialForm.Step>
            {
                new TutorialForm.Step { Title = "작품", Target = () => btnWork,
                    Body = "[작품 ▾]에서 새 작품을 만들거나 다른 작품을 엽니다. 작품 하나가 폴더 하나입니다." },
                new TutorialForm.Step { Title = "폴더 만들기", Target = () => btnNewFolder,
                    Body = "[+ 새 폴더]를 누르면 \"1부\", \"외전\"처럼 회차를 묶는 폴더가 생깁니다." },
                new TutorialForm.Step { Title = "회차 만들기", Target = () => btnNewDoc,
                    Body = "[+ 새 문서]를 누르면 \"1화\"가 생깁니다. 첫 줄이 제목이고, 글자 수에서는 빠집니다.", Note = "단축키 Ctrl+N" },
                new TutorialForm.Step { Title = "글쓰기와 rev", Target = () => edHost,
                    Body = "그냥 쓰면 1.5초 뒤 자동 저장됩니다. 문서를 처음 고치면 rev 1이 생기고, 왼쪽 트리에 r.1로 보입니다. 다음에 다시 열어 고치면 rev 2, rev 3…" },
                new TutorialForm.Step { Title = "이전 버전", Target = () => btnCompare,
                    Body = "고치기 전 글(rev)과 나란히 봅니다. 바뀐 줄은 색으로 표시되고, 같은 문단끼리 같이 스크롤됩니다. [이 버전으로 되돌리기]·[이 rev 지우기]도 여기서 합니다." },
                new TutorialForm.Step { Title = "오른쪽 칸", Target = () => tabPhone.Parent,
                    Body = "[휴대폰]: 독자가 보는 휴대폰 화면 미리보기(누르면 그 자리에서 고침, 글 창과 같이 스크롤)\n[자료]: 인물·설정 같은 자료를 옆에 띄워 보며 쓰기\n[×] 또는 위 [미리보기](F12)로 이 칸을 끄고 켭니다." },
                new TutorialForm.Step { Title = "집중 모드", Target = () => btnFocus,
                    Body = "글만 남기고 화면을 꽉 채웁니다. 색은 [설정]에서 바꿀 수 있고, Esc나 F11로 나갑니다.",
                    Note = "[단락 번호]를 누르면 문단마다 번호가 보입니다 (Ctrl+L)" },
            };
        }

        /// <summary>
        /// Leaves focus mode, shows the right pane and restores a minimized window so every
        /// tutorial target is on screen. DoEvents lets that layout paint before the modal dialog
        /// opens.
        /// </summary>
        void ShowTutorial()
        {
            if (focusOn) SetFocusMode(false);
            if (settings.RightHidden) SetRightShown(true);
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate(); Refresh(); Application.DoEvents();
            using (TutorialForm t = new TutorialForm(this, TutorialSteps())) t.ShowDialog(this);
            settings.TutorialDone = true; settings.Save();
        }

        /// <summary>
        /// Loops until a usable folder exists. Cancelling returns false; choosing to pick another
        /// folder opens a picker, and cancelling that goes back to the question. A pick equal to
        /// the default root, compared case-insensitively, is stored as an empty Root. If the folder
        /// cannot be created the error is shown and the question repeats.
        /// </summary>
        bool FolderSetup()
        {
            for (; ; )
            {
                int c = Ui.Choice(this, "작품 폴더 정하기", "작품은 이 폴더에 저장됩니다.", settings.RootDir,
                    "작품마다 이 폴더 안에 폴더가 하나씩 생깁니다. 나중에 [설정]에서 바꿀 수 있습니다.",
                    "이 폴더로 시작", "다른 폴더 고르기");
                if (c < 0) { UpdateEmptyState(); return false; }
                if (c == 1)
                {
                    string start = settings.RootDir;
                    try { if (!Directory.Exists(start)) start = Path.GetDirectoryName(start); } catch { }
                    string f = FolderPicker.Pick(this, "작품을 둘 폴더를 고르세요", start ?? "", true);
                    if (f == null) continue;
                    settings.Root = string.Equals(f, AppInfo.DefaultRoot, StringComparison.OrdinalIgnoreCase) ? "" : f;
                }
                try { Directory.CreateDirectory(settings.RootDir); }
                catch (Exception ex) { Ui.Info(this, "폴더를 만들 수 없습니다.\n" + settings.RootDir + "\n\n" + ex.Message); continue; }
                break;
            }
            settings.Setup = true; settings.Save();
            // After setup the first existing work in the root opens, or the empty state if there
            // is none.
            OpenFirstInRoot();
            status.Flash("작품 폴더: " + settings.RootDir, 6);
            return true;
        }

        // 작품·회차가 하나도 없으면 빈 화면 + 만들기 버튼
        void UpdateEmptyState()
        {
            if (emptyPane == null) return;
            bool show;
            if (work == null)
            {
                show = true;
                emptyBig.Text = "아직 작품이 없습니다";
                emptySmall.Text = settings.Setup
                    ? "작품은 " + settings.RootDir + " 폴더에 저장됩니다."
                    : "작품을 둘 폴더를 먼저 정합니다.";
                emptyBtn.Text = "+ 새 작품";
            }
            else if (mainB.Doc == null && !Work.All(work.Manuscript).Any(n => n.IsDoc))
            {
                show = true;
                emptyBig.Text = "원고가 비어 있습니다";
                emptySmall.Text = "[+ 새 문서]나 아래 버튼을 누르면 1화가 생깁니다.";
                emptyBtn.Text = "+ 새 회차";
            }
            else show = false;
            if (focusOn) show = false;
            emptyPane.Visible = show;
            if (show) { emptyPane.BringToFront(); LayoutEmpty(); }
        }

        /// <summary>
        /// Stacks title, text and button, centered horizontally, with the block's middle at 38% of
        /// the height but its top at least 20 px (scaled) down. With h=600 at scale 1 and a 122 px
        /// block, the top is max(20, 228-61) = 167.
        /// </summary>
        void LayoutEmpty()
        {
            if (emptyPane == null || !emptyPane.Visible) return;
            float k = Ui.K(this);
            int w = emptyPane.ClientSize.Width, h = emptyPane.ClientSize.Height;
            emptyBtn.Size = new Size((int)(150 * k), (int)(40 * k));
            int total = emptyBig.Height + (int)(10 * k) + emptySmall.Height + (int)(22 * k) + emptyBtn.Height;
            int y = Math.Max((int)(20 * k), (int)(h * 0.38) - total / 2);
            emptyBig.Location = new Point((w - emptyBig.Width) / 2, y); y += emptyBig.Height + (int)(10 * k);
            emptySmall.Location = new Point((w - emptySmall.Width) / 2, y); y += emptySmall.Height + (int)(22 * k);
            emptyBtn.Location = new Point((w - emptyBtn.Width) / 2, y);
        }

        /// <summary>
        /// With no work it creates one; otherwise it clears the manuscript selection so InsertPlace
        /// falls back to the manuscript root and the new episode goes at its end.
        /// </summary>
        void EmptyAction()
        {
            if (work == null) NewWork();
            else { lastTree = msTree; msTree.SelectedNode = null; NewDoc(); }   // 원고 트리의 맨 뒤에
        }

        /// <summary>
        /// Loads the new work before closing anything, so a failed load leaves the current work
        /// open. It then closes bindings and compare, swaps the folder lock, and pulls in changes
        /// made while the work was closed, logging errors without showing them.
        /// </summary>
        void OpenWork(string dir)
        {
            Work w;
            try { w = Work.Load(dir, false); }
            catch (Exception ex) { Ui.Info(this, "작품을 열 수 없습니다.\n" + dir + "\n\n" + ex.Message); return; }
            mainB?.Close(); matB?.Close(); CloseCompare();
            workLock?.Dispose();
            workLock = Work.TryLock(dir);
            try { w.TakeClosedChanges(); w.TakeInbox(null, 0); }   // 닫혀 있는 동안 늘어난 기록 받기
            catch (Exception ex) { errors.Add("열 때 바깥 글 받기: " + ex.Message); }
            work = w;
            matTree.Work = msTree.Work = w;
            // 열려 있는 목록은 작품마다 새로
            matTree.OpenDocs.Clear();
            msTree.OpenDocs.Clear();
            // 다시 들어가면 마지막에 보던 문서로 (처음 여는 작품이면 마지막 글)
            bool wasLast = string.Equals(settings.LastWork, dir, StringComparison.OrdinalIgnoreCase);
            settings.AddRecent(dir);
            settings.Save();
            RebuildTrees();
            ShowNotices();
            // Reopening the same work returns to the last document by Id; otherwise the last
            // document in manuscript order opens. With no document, empty displays are refreshed
            // directly.
            Doc d = wasLast ? w.AllDocs().FirstOrDefault(x => x.Id == settings.LastDoc) : null;
            if (d == null) d = Work.All(w.Manuscript).Where(n => n.IsDoc).Select(n => n.Doc).LastOrDefault();
            if (d != null) OpenDoc(d); else { mainB.Open(null, 0); UpdateHeader(); UpdateCounts(); UpdatePhone(); }
            matB.Open(null, 0);
            btnMatPick.Text = "자료 문서 고르기 ▾";
            UpdateWorkButton();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            ImeKeep.Save(ImeKeep.Focused(this));
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // 포커스가 자리잡은 뒤 입력기 상태를 되돌림
            if (IsHandleCreated) BeginInvoke(new Action(() => ImeKeep.Restore(ImeKeep.Focused(this))));
        }

        /// <summary>
        /// Leaves focus mode first so the saved border, state and bounds are those of the normal
        /// window. It then closes both bindings, writes the tree JSON if any document needs it,
        /// releases the folder lock and stores window geometry. RestoreBounds is used when the
        /// window is not in normal state.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Theme.Changed -= OnThemeChanged;
            watch.Stop();
            if (focusOn) SetFocusMode(false);
            try
            {
                mainB.Close(); matB.Close();
                if (work != null && work.AllDocs().Any(d => d.NeedsJson)) work.SaveJson();
            }
            catch (Exception ex) { errors.Add("닫을 때 저장: " + ex.Message); }
            workLock?.Dispose(); workLock = null;
            settings.WinMax = WindowState == FormWindowState.Maximized;
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = r.X; settings.WinY = r.Y; settings.WinW = r.Width; settings.WinH = r.Height;
            float k = Ui.K(this);
            settings.LeftW = (int)(split1.SplitterDistance / k);
            // The right pane's width is only stored while it is visible, so a hidden pane keeps
            // its last width.
            if (!split2.Panel2Collapsed)
                settings.RightW = (int)((split2.Width - split2.SplitterDistance - split2.SplitterWidth) / k);
            settings.TreeSplit = leftSplit.SplitterDistance;
            settings.Save();
            base.OnFormClosing(e);
        }

        // ═══════════════ 설정 적용 ═══════════════
        void ApplySettings()
        {
            Font ef = new Font(settings.FontName, settings.FontSize * Ui.Scale);
            Font[] olds = { ed.Font, oldEd.Font, matEd.Font };
            foreach (PlainEditor pe in new[] { ed, oldEd, matEd })
            {
                pe.Font = pe == ed && focusOn ? FocusFont() : ef;
                pe.LineSpacing = settings.LineSpacing;
                pe.AutoIndent = settings.AutoIndent;
            }
            matEd.Font = new Font(settings.FontName, Math.Max(9f, settings.FontSize - 1.5f) * Ui.Scale);
            // 바뀐 글꼴은 어느 편집기도 쓰지 않으면 놓아 준다 — 처음에 물려받은 창의 글꼴은 빼고
            foreach (Font f in olds.Distinct())
                if (f != Font && f != ed.Font && f != oldEd.Font && f != matEd.Font) f.Dispose();
            ApplyPhoneLook();
            status.AutoIndent = settings.AutoIndent;
            status.Invalidate();
            btnParaNum.Look = settings.ParaNum ? ButtonLook.ToolOn : ButtonLook.Tool;
            btnRight.Look = settings.RightHidden ? ButtonLook.Tool : ButtonLook.ToolOn;
            oldGutter.Visible = settings.ParaNum;
            oldGutter.Width = (int)(44 * Ui.K(this));
            LayoutEd();
            // Paragraph numbers are recounted because line heights change with the font.
            gutter.Recount(); oldGutter.Recount();
            if (focusOn) { ApplyFocusColors(); UpdateFocusHint(); }
        }

        void ApplyPhoneLook()
        {
            phone.SetLook(settings.PhoneWidth, settings.PhoneFont, "맑은 고딕");
            lblPhoneInfo.Text = string.Format("{0}dp · {1}", settings.PhoneWidth, settings.PhoneFont);
        }

        Font FocusFont() { return new Font(settings.FontName, settings.FocusFontSize * Ui.Scale); }

        /// <summary>
        /// Reapplies line spacing after the font change and puts the saved selection back, then
        /// recounts the gutter for the new line heights.
        /// </summary>
        void SetEdFont(Font f)
        {
            // Font를 바꾸면 선택 영역이 처음으로 돌아갈 수 있음 → 보전
            int s = ed.SelectionStart, l = ed.SelectionLength;
            ed.Font = f;
            ed.LineSpacing = settings.LineSpacing;
            ed.Select(s, l);
            gutter.Recount(); gutter.Invalidate();
        }

        void UpdateFocusHint()
        {
            focusHint.Text = string.Format("글자 {0:0.#}pt (Ctrl + / -) · Esc / F11 나가기 · 색은 [설정]에서", settings.FocusFontSize);
        }

        /// <summary>
        /// Clamps the focus font size to 8..60; at 60 a step up equals the current value and
        /// returns without saving or relayout.
        /// </summary>
        void FocusFontStep(float d)
        {
            float f = Math.Max(8f, Math.Min(60f, settings.FocusFontSize + d));
            if (f == settings.FocusFontSize) return;
            settings.FocusFontSize = f;
            settings.Save();
            SetEdFont(FocusFont());
            UpdateFocusHint(); LayoutEd(); ed.ScrollToCaret();
        }

        // ═══════════════ 목록 ═══════════════
        void RebuildTrees()
        {
            // Both trees get the current document so they can mark it, then rebuild from the work
            // structure.
            Doc doc = mainB?.Doc;
            msTree.CurrentDoc = doc;
            matTree.CurrentDoc = doc;
            matTree.Rebuild(); msTree.Rebuild();
        }

        /// <summary>
        /// A reference document clicked in the reference tree opens on the right unless it sits in
        /// the trash; everything else opens in the center.
        /// </summary>
        void OnTreeDoc(WorkTree tree, Doc d)
        {
            // 자료 트리에서 누른 자료 문서는 오른쪽 [자료]에서 연다
            if (!d.IsManuscript && tree == matTree && !Work.IsAncestor(work.Trash, d.Node))
                OpenMaterial(d);
            else
                OpenDoc(d);
        }

        /// <summary>
        /// Clicking the current rev closes compare instead of comparing a rev with itself.
        /// </summary>
        void OnTreeRev(Doc d, int n)
        {
            if (mainB.Doc != d) OpenDoc(d);
            if (n == d.Rev) { if (compareRev > 0) CloseCompare(); return; }
            OpenCompare(n);   // 트리에서 rev를 누르면 왼쪽이 그 rev로 바뀜
        }

        // 닫힌 메뉴는 누른 항목의 일이 끝난 뒤 놓아 준다
        ContextMenuStrip NewMenu()
        {
            ContextMenuStrip cm = new ContextMenuStrip { Font = Ui.Font };
            cm.Closed += (o, e) => BeginInvoke(new Action(cm.Dispose));
            return cm;
        }

        /// <summary>
        /// Three menus: the trash root offers emptying; items inside the trash offer restore (only
        /// direct children of the trash) and viewing; ordinary items offer open, goal, new, rename,
        /// show in Explorer and move to trash. Nodes marked Fixed cannot be renamed or trashed.
        /// </summary>
        ContextMenuStrip TreeMenu(WorkTree tree, Node n)
        {
            ContextMenuStrip cm = NewMenu();
            bool inTrash = n != null && work.IsInTrash(n) && n != work.Trash;
            if (n == work.Trash)
            {
                int cnt = Work.All(work.Trash).Count(x => x.IsDoc);
                // The empty entry stays disabled while the trash holds no documents.
                cm.Items.Add(cnt > 0 ? "휴지통 비우기 (" + cnt + "개)…" : "휴지통 비우기", null, (o, e) => EmptyTrash()).Enabled = cnt > 0;
                cm.Items.Add(new ToolStripSeparator());
                cm.Items.Add("휴지통 안 문서는 오른쪽 클릭 → 되살리기").Enabled = false;
                return cm;
            }
            if (inTrash)
            {
                if (n.Parent == work.Trash) cm.Items.Add("되살리기", null, (o, e) => { work.Restore(n); SaveJson(); RebuildTrees(); });
                if (n.IsDoc) cm.Items.Add("열어 보기", null, (o, e) => OpenDoc(n.Doc));
                return cm;
            }
            if (n != null && n.IsDoc)
            {
                cm.Items.Add("가운데에서 열기", null, (o, e) => OpenDoc(n.Doc));
                if (!n.Doc.IsManuscript) cm.Items.Add("오른쪽 [자료]에서 열기", null, (o, e) => OpenMaterial(n.Doc));
                if (n.Doc.IsManuscript) cm.Items.Add("목표 글자 수…", null, (o, e) => SetDocGoal(n.Doc));
                cm.Items.Add(new ToolStripSeparator());
            }
            cm.Items.Add(tree.IsManuscript ? "새 회차" : "새 자료 문서", null, (o, e) => { tree.SelectedNode = tree.SelectedNode; lastTree = tree; NewDoc(); });
            cm.Items.Add("새 폴더", null, (o, e) => { lastTree = tree; NewFolder(); });
            if (n != null && !n.IsDoc && !n.Fixed)
                cm.Items.Add("폴더 이름 바꾸기…", null, (o, e) => { string s = Ui.Ask(this, "폴더 이름 바꾸기", "새 이름", n.Name, false); if (!string.IsNullOrEmpty(s)) { n.Name = s; SaveJson(); RebuildTrees(); } });
            if (n != null && n.IsDoc)
                cm.Items.Add("탐색기에서 보기", null, (o, e) => Ui.ShowInExplorer(n.Doc.FullPath));
            if (n != null && !n.Fixed)
            {
                cm.Items.Add(new ToolStripSeparator());
                cm.Items.Add("휴지통으로", null, (o, e) =>
                {
                    // After the move, the right-hand editor is closed and emptied if its document
                    // lies under the trashed node, so it does not keep editing a trashed file.
                    work.ToTrash(n);
                    // 자료 패널이 휴지통으로 간 문서(하위 폴더 안 문서 포함)를 열고 있으면 닫음
                    if (matB.Doc != null && Work.IsAncestor(n, matB.Doc.Node))
                    {
                        matB.Close(); matEd.ReadOnly = true; matB.Open(null, 0);
                        btnMatPick.Text = "자료 문서 고르기 ▾";
                    }
                    SaveJson(); RebuildTrees();
                    status.Flash("휴지통으로 옮겼습니다. 휴지통에서 오른쪽 클릭 → 되살리기", 6);
                });
            }
            if (n != null && n.IsDoc)
            {
                cm.Items.Add(new ToolStripLabel("제목은 문서 첫 줄을 고치면 바뀝니다") { ForeColor = AppInfo.Dim });
            }
            return cm;
        }

        /// <summary>
        /// Asks first, then closes any open document that lies in the trash, in either editor, so
        /// neither binding holds a file that is about to be removed. The status line reports the
        /// count EmptyTrash returns, which may differ from the count asked about.
        /// </summary>
        void EmptyTrash()
        {
            int cnt = Work.All(work.Trash).Count(x => x.IsDoc);
            if (cnt == 0) return;
            if (!Ui.Confirm(this, "휴지통의 문서 " + cnt + "개를 비울까요?\n\n문서와 그 이전 버전(rev)은 윈도우 휴지통으로 갑니다.\n잘못 비웠으면 윈도우 휴지통에서 되살릴 수 있습니다.")) return;
            // 열린 문서가 휴지통 안이면 닫음
            if (mainB.Doc != null && work.IsInTrash(mainB.Doc.Node))
            {
                if (compareRev > 0) CloseCompare();
                mainB.Close(); mainB.Open(null, 0);
                UpdateHeader(); UpdateCounts(); UpdatePhone();
            }
            if (matB.Doc != null && work.IsInTrash(matB.Doc.Node))
            {
                matB.Close(); matEd.ReadOnly = true; matB.Open(null, 0);
                btnMatPick.Text = "자료 문서 고르기 ▾";
            }
            int n = work.EmptyTrash();
            SaveJson();
            RebuildTrees();
            status.Flash("휴지통을 비웠습니다 · 문서 " + n + "개를 윈도우 휴지통으로 보냈습니다", 6);
            ShowNotices();
        }

        /// <summary>
        /// The reference tree offers a small menu at the cursor to choose between a document and a
        /// folder; the manuscript tree creates an episode directly.
        /// </summary>
        void NewInTree(WorkTree tree)
        {
            lastTree = tree;
            // 자료 트리에서는 문서/폴더를 고름
            if (!tree.IsManuscript)
            {
                new ContextMenuStrip { Font = Ui.Font, Items = {
                    { "새 자료 문서", null, (o, e) => NewDoc() },
                    { "새 폴더", null, (o, e) => NewFolder() } } }.Show(Cursor.Position);
                return;
            }
            NewDoc();
        }

        // 새 문서·폴더는 지금 고른 줄의 실제 부모로 들어간다.
        // 고른 줄이 문서이면 그 바로 다음, 폴더이면 그 폴더 안에 온다.
        (Node parent, int index) InsertPlace(WorkTree tree)
        {
            Node sel = WorkTree.TagNode(tree.SelectedNode);
            Node fallback = tree.IsManuscript ? work.Manuscript : work.Group("메모");
            if (sel == null || work.IsInTrash(sel) || sel == work.Trash)
                return (fallback, -1);
            if (!sel.IsDoc) return (sel, -1);
            if (tree.IsManuscript != work.IsInManuscript(sel)) return (fallback, -1);   // 다른 트리의 문서를 고른 상태 → 기본 자리에
            return (sel.Parent, sel.Parent.Children.IndexOf(sel) + 1);
        }

        /// <summary>
        /// Manuscript documents start with a numbered title line, a blank line and a line holding
        /// one space, with the caret at the end. Reference documents start with a title line that
        /// is selected so typing replaces it. Any failure is reported through SaveFailed with no
        /// binding.
        /// </summary>
        void NewDoc()
        {
            if (work == null) return;
            WorkTree tree = lastTree ?? msTree;
            (Node parent, int at) = InsertPlace(tree);
            try
            {
                if (tree.IsManuscript)
                {
                    Doc d = work.AddDoc(parent, work.NextEpisodeTitle(parent) + "\n\n ", at, false);
                    if (!parent.IsDoc) parent.Open = true;
                    SaveJson(); RebuildTrees(); OpenDoc(d);
                    ed.Select(ed.TextLength, 0); ed.Focus();
                    status.Flash("새 회차를 만들었습니다. 첫 줄이 제목입니다", 6);
                }
                else
                {
                    Doc d = work.AddDoc(parent, "새 자료\n\n", at, false);
                    parent.Open = true;
                    SaveJson(); RebuildTrees(); OpenMaterial(d);
                    matEd.Select(0, matEd.Text.IndexOf('\n') < 0 ? matEd.TextLength : matEd.Text.IndexOf('\n'));
                    matEd.Focus();
                    status.Flash("새 자료 문서를 만들었습니다. 첫 줄이 제목입니다", 6);
                }
            }
            catch (Exception ex) { SaveFailed(null, ex); }
        }

        void NewFolder()
        {
            if (work == null) return;
            WorkTree tree = lastTree ?? msTree;
            (Node parent, int at) = InsertPlace(tree);
            // An empty or cancelled name creates nothing.
            string name = Ui.Ask(this, "새 폴더", tree.IsManuscript ? "폴더 이름 (예: 1부 봄비)" : "폴더 이름", "새 폴더", false);
            if (string.IsNullOrEmpty(name)) return;
            work.AddFolder(parent, name, at);
            if (!parent.IsDoc) parent.Open = true;
            SaveJson(); RebuildTrees();
        }

        void SaveJson()
        {
            try { if (work != null) work.SaveJson(); }
            catch (Exception ex) { SaveFailed(null, ex); }
        }

        /// <summary>
        /// Non-numeric or negative input is ignored; 0 makes the document follow the work goal
        /// shown in the prompt.
        /// </summary>
        void SetDocGoal(Doc d)
        {
            if (d == null) return;
            string s = Ui.Ask(this, "목표 글자 수", "'" + d.Title + "' 목표 글자 수(공백 포함)\n0 = 작품 목표(" + TextOps.N(work.Goal) + "자)를 따름", d.Goal.ToString(), true);
            int n;
            if (s == null || !int.TryParse(s, out n) || n < 0) return;
            d.Goal = n;
            SaveJson();
            UpdateCounts();
        }

        // ═══════════════ 문서 열기 ═══════════════
        void OpenDoc(Doc d)
        {
            if (d == null) return;
            // 같은 문서가 자료 패널에 열려 있으면 자료 쪽을 닫고 가운데에서 엶
            if (matB.Doc == d) { matB.Close(); matB.Open(null, 0); btnMatPick.Text = "자료 문서 고르기 ▾"; }
            bool wasCompare = compareRev > 0;
            if (mainB.Doc != d)
            {
                if (wasCompare) CloseCompare();
                mainB.Open(d, 0);
                // Opening may mark the document as needing a JSON write; it is saved right away.
                if (d.NeedsJson) SaveJson();
            }
            matTree.CurrentDoc = msTree.CurrentDoc = d;
            settings.LastDoc = d.Id;
            (work.IsInManuscript(d.Node) || work.IsInTrash(d.Node) ? msTree : matTree).SelectDoc(d);
            matTree.Invalidate(); msTree.Invalidate();
            status.SaveState = "자동 저장됨";
            status.SaveColor = AppInfo.Ok;
            UpdateHeader(); UpdateCounts(); UpdatePhone();
            // The phone jumps to the caret line of the newly opened text.
            phone.Follow(ed.CaretLine);
        }

        // ═══════════════ 오른쪽: 자료 문서를 옆에 ═══════════════
        void OpenMaterial(Doc d)
        {
            if (d == null) return;
            // 같은 문서가 가운데에 열려 있으면 막음
            if (mainB.Doc == d) { Ui.Info(this, "이 문서는 가운데에서 열려 있습니다."); return; }
            matB.Open(d, 0);
            if (d.NeedsJson) SaveJson();
            btnMatPick.Text = MaterialPath(d) + " ▾";
            SetRightTab("material");
            matTree.SelectDoc(d);
        }

        /// <summary>
        /// Builds a breadcrumb from the first folder below the Material or Manuscript root down to
        /// the title, such as "Group › Sub › Title".
        /// </summary>
        string MaterialPath(Doc d)
        {
            List<string> names = new List<string>();
            for (Node n = d.Node.Parent; n != null && n != work.Material && n != work.Manuscript; n = n.Parent) names.Insert(0, n.Name);
            names.Add(d.Title);
            return string.Join(" › ", names.ToArray());
        }

        /// <summary>
        /// One submenu per top-level reference group, listing every document beneath it at any
        /// depth, with titles cut to 40 characters; the open one is checked.
        /// </summary>
        ContextMenuStrip MaterialMenu()
        {
            ContextMenuStrip cm = NewMenu();
            if (work == null) return cm;
            foreach (Node g in work.Material.Children)
            {
                ToolStripMenuItem sub = new ToolStripMenuItem(g.Name);
                foreach (Node n in Work.All(g).Where(x => x.IsDoc))
                {
                    Doc doc = n.Doc;
                    ToolStripMenuItem it = new ToolStripMenuItem(TextOps.Short(doc.Title, 40), null, (o, e) => OpenMaterial(doc));
                    it.Checked = doc == matB.Doc;
                    sub.DropDownItems.Add(it);
                }
                if (sub.DropDownItems.Count == 0) sub.DropDownItems.Add(new ToolStripMenuItem("(문서 없음)") { Enabled = false });
                cm.Items.Add(sub);
            }
            return cm;
        }

        /// <summary>
        /// In focus mode only the setting changes and the pane stays collapsed; leaving focus mode
        /// applies RightHidden. When shown, the splitter is recomputed from the stored width as in
        /// OnLoad.
        /// </summary>
        void SetRightShown(bool show)
        {
            settings.RightHidden = !show;
            if (!focusOn)
                split2.Panel2Collapsed = !show;
            btnRight.Look = show ? ButtonLook.ToolOn : ButtonLook.Tool;
            if (show)
            {
                split2.SplitterDistance = Math.Max(200, split2.Width - (int)(settings.RightW * Ui.K(this)) - split2.SplitterWidth);
                if (phonePane.Visible) { UpdatePhone(); phone.Follow(ed.CaretLine); }
            }
            try { settings.Save(); } catch { }
            status.Flash(show ? "오른쪽 창을 켰습니다 (F12)" : "오른쪽 창을 껐습니다 · 다시 켜려면 위 [미리보기] 또는 F12", 4);
            ed.Focus();
        }

        /// <summary>
        /// Any value other than "material" selects the phone tab, so an unset setting falls back to
        /// the phone.
        /// </summary>
        void SetRightTab(string t)
        {
            settings.RightTab = t;
            bool phoneT = t != "material";
            phonePane.Visible = phoneT; matPane.Visible = !phoneT;
            tabPhone.Look = phoneT ? ButtonLook.ToolOn : ButtonLook.Tool;
            tabMat.Look = phoneT ? ButtonLook.Tool : ButtonLook.ToolOn;
            if (phoneT) { UpdatePhone(); phone.Follow(ed.CaretLine); }
        }

        // ═══════════════ 저장 ═══════════════
        void OnSaved(DocBinding b)
        {
            Doc d = b.Doc;
            if (d == null) return;
            if (d.NeedsJson) SaveJson();
            matTree.RefreshDoc(d); msTree.RefreshDoc(d);
            if (b == mainB)
            {
                UpdateHeader();
                status.SaveState = "자동 저장됨";
                status.SaveColor = AppInfo.Ok;
                status.Invalidate();
                // The current-text header shows the rev's save time, which changes on each save.
                if (compareRev > 0) UpdateCompareInfo();   // 지금 글 표기는 저장 때 바뀜
            }
            else if (b == matB)
            {
                btnMatPick.Text = MaterialPath(d) + " ▾";
            }
        }

        /// <summary>
        /// Only wired to the center binding: the first edit of a reopened document starts a new
        /// rev, and the header and compare labels switch to it.
        /// </summary>
        void OnRevOpened(DocBinding b)
        {
            msTree.RefreshDoc(b.Doc); matTree.RefreshDoc(b.Doc);
            UpdateHeader();
            status.Flash("rev " + b.Doc.Rev + "이 생겼습니다 · 이번에 고치는 내용은 rev " + b.Doc.Rev + "에 저장", 4);
            if (compareRev > 0) UpdateCompareInfo();
        }

        /// <summary>
        /// b is null for tree-structure and creation failures, so the message carries no title. The
        /// error list gets a time stamp, and the status turns to the failed state.
        /// </summary>
        void SaveFailed(DocBinding b, Exception ex)
        {
            string where = b != null && b.Doc != null ? "'" + b.Doc.Title + "' " : "";
            string msg = where + "저장 못 함: " + ex.Message;
            errors.Add(DateTime.Now.ToString("HH:mm:ss") + " " + msg);
            status.SaveState = "저장 못 함";
            status.SaveColor = AppInfo.Bad;
            status.Flash(msg + " · 잠시 뒤 다시 저장합니다", 10);
        }

        /// <summary>
        /// Flushes both editors and any pending JSON. The success flash depends on SaveFailed
        /// having set the failed state during those calls.
        /// </summary>
        void SaveNow()
        {
            mainB.Flush(); matB.Flush();
            if (work != null && work.AllDocs().Any(d => d.NeedsJson)) SaveJson();
            if (status.SaveState != "저장 못 함") status.Flash("저장했습니다", 3);
        }

        // ═══════════════ 표시 갱신 ═══════════════
        void UpdateHeader()
        {
            Doc d = mainB.Doc;
            if (d == null || work == null)
            {
                lblTitle.Text = work == null ? "작품이 없습니다" : "문서를 고르세요";
                lblPath.Text = "";
                lblRev.Text = "";
                Text = "ZalvaVex" + (work != null ? " — " + work.Title : "");
                status.Rev = "";
                status.Invalidate();
                UpdateEmptyState();
                return;
            }
            lblTitle.Text = d.Title;
            Node parent = d.Node.Parent;
            lblPath.Text = parent != null && parent != work.Manuscript && parent != work.Material ? "· " + parent.Name : "";
            RevInfo ri = d.RevInfoOf(d.Rev);   // 방금 rev가 생겼으면 OnRevOpened 전에 여기 옴
            string when = ri == null ? "고치는 중" : WhenText(ri.Time) + " 저장";
            lblRev.Text = d.Rev == 0 ? "새 문서 · 고치면 rev 1" : "rev " + d.Rev + " · " + when;
            Text = "ZalvaVex — " + work.Title + " · " + d.Title;
            status.Rev = d.Rev == 0 ? "새 문서" : "rev " + d.Rev;
            status.Invalidate();
            if (focusOn) focusTitle.Text = d.Title;
            UpdateEmptyState();
        }

        /// <summary>
        /// Today and yesterday get a word plus time; older dates show month/day. The quoted slash
        /// prints a literal '/' instead of the culture's date separator.
        /// </summary>
        static string WhenText(DateTime t)
        {
            DateTime now = Work.Now();
            if (t.Date == now.Date) return "오늘 " + t.ToString("HH:mm");
            if (t.Date == now.Date.AddDays(-1)) return "어제 " + t.ToString("HH:mm");
            return t.ToString("MM'/'dd HH:mm");
        }

        /// <summary>
        /// With no document the counts are zero against the work goal, or 5500 when no work is
        /// open; the last argument tells whether the document has its own goal.
        /// </summary>
        void UpdateCounts()
        {
            Doc d = mainB.Doc;
            if (d == null) { status.Set(0, 0, work != null ? work.Goal : 5500, false); return; }
            (int total, int nospace) = TextOps.Count(ed.Text);
            status.Set(total, nospace, d.EffectiveGoal, d.Goal > 0);
            if (focusOn) { focusBottom.Invalidate(); focusCount.Invalidate(); }
        }

        /// <summary>
        /// Skipped while the phone is hidden or in focus mode; SetRightTab, SetRightShown and
        /// leaving focus mode push the text when it becomes visible again.
        /// </summary>
        void UpdatePhone()
        {
            if (!phonePane.Visible || focusOn) return;
            phone.Content = ed.Text;
        }

        void UpdateWorkButton()
        {
            btnWork.Text = "작품: " + (work != null ? work.Title : "-") + " ▾";
            tip.SetToolTip(btnWork, work != null ? work.Title : "작품 만들기·열기");
        }

        // 창이 좁으면 작품 버튼을 자리가 있는 데까지 줄이고, 그래도 부족하면 버튼 사이 간격을 좁힘. 창을 넓히면 원래대로.
        FlowLayoutPanel toolLeft;
        /// <summary>
        /// Sums the other visible buttons with their margins, leaving out the right margins of the
        /// three group-end buttons. If everything at full size does not fit, those margins shrink
        /// to a third. At scale 1, with avail 900 and rest 700, 700+220+42 &gt; 900, so margins
        /// become 4 each and the work button 188 wide. The work button never goes below half its
        /// full width.
        /// </summary>
        void FitToolbar(FlowLayoutPanel left)
        {
            // Returns until the handle exists; OnLoad calls it once and the panel's Resize event
            // after that.
            if (left == null || left.Width <= 0 || !IsHandleCreated) return;
            float k = Ui.Dpi(this) / 96f;
            int workMax = (int)(220 * k);                    // 작품 버튼 원래 폭
            int marginBase = (int)(14 * k);                  // 버튼 묶음 사이 원래 간격
            Control[] squeezed = new Control[] { btnWork, btnSave, btnIndentRemove };   // 오른쪽 간격을 가진 버튼들
            int rest = 0;
            foreach (Control c in left.Controls)
                if (c != btnWork && c.Visible)
                    rest += c.Width + c.Margin.Left + (Array.IndexOf(squeezed, c) < 0 ? c.Margin.Right : 0);
            int avail = left.ClientSize.Width - left.Padding.Horizontal - 2;
            int gap = Math.Max(1, marginBase / 3);
            int marginSum = squeezed.Length * marginBase;
            if (rest + workMax + marginSum > avail) marginSum = squeezed.Length * gap;
            int workW = Math.Max(workMax / 2, Math.Min(workMax, avail - rest - marginSum));
            int mr = marginSum / squeezed.Length;
            left.SuspendLayout();
            foreach (Control c in squeezed)
                if (c.Margin.Right != mr) c.Margin = new Padding(c.Margin.Left, c.Margin.Top, mr, c.Margin.Bottom);
            if (btnWork.Width != workW) btnWork.Width = workW;
            left.ResumeLayout();
        }

        /// <summary>
        /// Lists work folders under the root in name order, then recent works outside it, skipping
        /// duplicates case-insensitively. Each entry's title comes from its work.json "title" key,
        /// or the folder name if reading fails; clicking the open work does nothing.
        /// </summary>
        ContextMenuStrip WorkMenu()
        {
            ContextMenuStrip cm = NewMenu();
            List<string> all = new List<string>();
            try { if (Directory.Exists(settings.RootDir)) all.AddRange(Directory.GetDirectories(settings.RootDir).Where(Work.IsWork).OrderBy(x => x)); }
            catch { }
            foreach (string r in settings.Recent) if (Work.IsWork(r) && !all.Contains(r, StringComparer.OrdinalIgnoreCase)) all.Add(r);
            foreach (string dir in all)
            {
                string name = Path.GetFileName(dir);
                try { name = MiniJson.S(MiniJson.Parse(File.ReadAllText(Path.Combine(dir, "work.json"), Encoding.UTF8)) as Dictionary<string, object>, "title", name); } catch { }
                ToolStripMenuItem it = new ToolStripMenuItem(name, null, (o, e) => { if (work == null || !string.Equals(work.Dir, dir, StringComparison.OrdinalIgnoreCase)) OpenWork(dir); })
                { Checked = work != null && string.Equals(work.Dir, dir, StringComparison.OrdinalIgnoreCase), ToolTipText = dir };
                cm.Items.Add(it);
            }
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("새 작품 만들기…", null, (o, e) => NewWork());
            cm.Items.Add("다른 폴더의 작품 열기…", null, (o, e) =>
            {
                string f = FolderPicker.Pick(this, "work.json이 있는 작품 폴더를 고르세요", settings.RootDir, false);
                if (f != null) { if (Work.IsWork(f)) OpenWork(f); else Ui.Info(this, "ZalvaVex 작품 폴더가 아닙니다(work.json 없음)."); }
            });
            // 작품 이름만 바꾸고 폴더 이름은 그대로
            if (work != null)
            {
                cm.Items.Add("작품 이름 바꾸기…", null, (o, e) =>
                {
                    string s = Ui.Ask(this, "작품 이름", "작품 이름(폴더 이름은 그대로)", work.Title, false);
                    if (!string.IsNullOrEmpty(s)) { work.Title = s; SaveJson(); UpdateWorkButton(); UpdateHeader(); }
                });
                cm.Items.Add("작품 폴더 열기 (탐색기)", null, (o, e) => Ui.OpenFolder(work.Dir));
            }
            return cm;
        }

        /// <summary>
        /// Runs folder setup first if needed. The folder name comes from SafeName; an existing
        /// non-empty folder gets " (2)", " (3)" and so on, while an existing empty one is reused.
        /// The goal is copied from the open work, or 5500.
        /// </summary>
        void NewWork()
        {
            if (!settings.Setup && !FolderSetup()) return;
            string name = Ui.Ask(this, "새 작품", "작품 이름", "새 작품", false);
            if (string.IsNullOrEmpty(name)) return;
            try { Directory.CreateDirectory(settings.RootDir); } catch { }
            string dir = Path.Combine(settings.RootDir, TextOps.SafeName(name));
            int n = 2;
            while (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length != 0)
            { dir = Path.Combine(settings.RootDir, TextOps.SafeName(name) + " (" + n + ")"); n++; }
            try { Work.Create(dir, name, work != null ? work.Goal : 5500); }
            catch (Exception ex) { Ui.Info(this, "작품을 만들 수 없습니다.\n" + ex.Message); return; }
            OpenWork(dir);
        }

        // ═══════════════ 들여쓰기 ═══════════════
        PlainEditor ActiveEditor { get { return ImeKeep.Focused(this) == matEd && !matEd.ReadOnly ? matEd : ed; } }

        void IndentChange(bool add)
        {
            PlainEditor pe = ActiveEditor;
            if (pe.ReadOnly) return;
            string t = pe.Text;
            int s, e;
            bool wholeDoc = pe.SelectionLength == 0;
            if (wholeDoc) { s = 1; e = TextOps.Lines(t).Length - 1; }
            else (s, e) = pe.SelectedLines();
            // 고른 줄만 바꿔 넣음 — 되돌리기가 그대로 남고 글 뒤쪽은 손대지 않음.
            int from = TextOps.LineStart(t, Math.Max(1, s));
            int to = TextOps.LineStart(t, e + 1);
            if (to > from && to <= t.Length && to > 0 && t[to - 1] == '\n') to--;
            // An empty or inverted range does nothing.
            if (to < from) return;
            string rep = TextOps.Indent(t, s, e, add, out int hit);
            // No line could change, so the editor is left untouched and the undo history gets no
            // entry.
            if (hit == 0) { status.Flash(add ? "들여쓸 줄이 없습니다" : "앞에 띄어쓰기가 있는 줄이 없습니다", 3); return; }
            int repLen = TextOps.LineStart(rep, e + 1);
            if (repLen > from && repLen <= rep.Length && repLen > 0 && rep[repLen - 1] == '\n') repLen--;
            pe.ReplaceRange(from, to - from, rep.Substring(from, repLen - from), !wholeDoc);
            // 전체를 고친 뒤에는 선택 없이 커서만 둠
            if (wholeDoc) pe.Select(Math.Min(pe.SelectionStart, pe.TextLength), 0);
            status.Flash((wholeDoc ? "문서 전체 " : "") + hit + "줄 " + (add ? "들여씀" : "들여쓰기 뺌") + " · 되돌리기 Ctrl+Z", 4);
        }

        // ═══════════════ 이전 버전 비교 ═══════════════
        void OpenCompare(int n = -1)
        {
            Doc d = mainB.Doc;
            if (d == null) return;
            if (focusOn) SetFocusMode(false);
            mainB.Flush();
            // Max over an empty list returns -1 via DefaultIfEmpty, which the next check turns
            // into the no-earlier-version notice.
            if (n <= 0) n = d.Revs.Where(r => r.N < d.Rev).Select(r => r.N).DefaultIfEmpty(-1).Max();
            if (n <= 0) { Ui.Info(this, "이전 버전이 아직 없습니다.\n저장된 원고를 다시 고치기 시작하면 새 rev가 생기고, 그때부터 나란히 볼 수 있습니다."); return; }
            string old = d.ReadRev(n);
            if (old == null) { Ui.Info(this, "rev " + n + " 파일을 읽을 수 없습니다."); return; }
            compareRev = n;
            oldEd.SetText(old, 0);
            centerSplit.Panel1Collapsed = false;
            centerSplit.SplitterDistance = Math.Max(100, centerSplit.Width / 2);
            oldEd.Font = ed.Font; oldEd.LineSpacing = ed.LineSpacing;
            // 두 창의 줄 높이를 지금 글 창에 맞춤
            int rowH = ed.LinePitch();
            if (rowH > 4) oldEd.ExactLinePx = rowH;
            centerHead.Visible = false;
            compareBar.Visible = true;
            compareLegend.Visible = true;
            oldHead.Visible = newHead.Visible = true;
            btnCompare.Look = ButtonLook.ToolOn;
            msTree.CompareRev = n;
            msTree.SelectRev(d, n);
            msTree.Invalidate();
            UpdateCompareInfo();
            UpdateCompareMarks();
            LayoutEditorPadding();
        }

        /// <summary>
        /// Returns early when already closed, so CloseCompare is safe to call unconditionally from
        /// NoWork, OpenWork and EmptyTrash. Clearing cmpMap and the Starts arrays stops SyncOld.
        /// </summary>
        void CloseCompare()
        {
            if (compareRev <= 0 && centerSplit.Panel1Collapsed) return;   // 이미 닫혀 있음
            compareRev = -1;
            centerSplit.Panel1Collapsed = true;
            centerHead.Visible = true;
            compareBar.Visible = false;
            compareLegend.Visible = false;
            oldHead.Visible = newHead.Visible = false;
            btnCompare.Look = ButtonLook.Tool;
            ed.MarkLines(null, Color.Empty);
            oldEd.SetText("", 0);
            cmpMap = cmpNewStarts = cmpOldStarts = null;
            msTree.CompareRev = -1;
            msTree.Invalidate();
            LayoutEditorPadding();
        }

        /// <summary>
        /// Refreshes the rev picker text and both column headers; the current-side header includes
        /// the live character count.
        /// </summary>
        void UpdateCompareInfo()
        {
            Doc d = mainB.Doc;
            if (d == null || compareRev <= 0) return;
            RevInfo ri = d.RevInfoOf(compareRev);
            lnkOldRev.Text = "rev " + compareRev + " ▾";
            lblOldInfo.Text = ri != null ? "· " + WhenText(ri.Time) + " · " + TextOps.N(ri.Chars) + "자" : "";
            RevInfo cur = d.RevInfoOf(d.Rev);
            lblNewInfo.Text = "";
            lblOldHead.Text = "◀  이전 버전 rev " + compareRev + " (읽기 전용)";
            lblNewHead.Text = "새 버전 rev " + d.Rev + " (고칠 수 있음) · " + (cur != null ? WhenText(cur.Time) : "고치는 중")
                + " · " + TextOps.N(TextOps.Count(ed.Text).total) + "자  ▶";
        }

        /// <summary>
        /// Diffs both texts line by line, colors lines found only on one side, rebuilds the line
        /// alignment and offset tables, and then forces a scroll sync so the old side lines up at
        /// once.
        /// </summary>
        void UpdateCompareMarks()
        {
            if (compareRev <= 0) return;
            string[] a = TextOps.Lines(oldEd.Text), b = TextOps.Lines(ed.Text);
            var marks = LineDiff.Mark(a, b);
            oldEd.MarkLines(marks.oldOnly, Theme.C(OldColor));
            ed.MarkLines(marks.newOnly, Theme.C(NewColor));
            cmpMap = LineDiff.Align(a, b);
            cmpOldStarts = Starts(a);
            cmpNewStarts = Starts(b);
            cmpOldLines = a;
            cmpNewLines = b;
            UpdateCompareInfo();
            SyncOld(true);
        }

        /// <summary>
        /// Character offset where each line starts, counting one newline per line: ["ab", "", "c"]
        /// gives [0, 3, 4].
        /// </summary>
        static int[] Starts(string[] lines)
        {
            int[] s = new int[lines.Length];
            int p = 0;
            for (int i = 0; i < lines.Length; i++) { s[i] = p; p += lines[i].Length + 1; }
            return s;
        }

        // 지금 글 창이 스크롤됐는지 보고, 바뀌면 단락 번호도 다시 그림 (휠·화살표·클릭·Home/End 전부)
        void PollScroll()
        {
            if (ed.Composing || !ed.IsHandleCreated) return;
            Point p = ed.ScrollPos;
            if (p == lastEdScroll) return;
            lastEdScroll = p;
            if (gutter.Visible) gutter.Invalidate();
            SyncOld(false);
            // 오른쪽 미리보기는 글 창의 맨 위를 따라감
            PhoneFollowScroll();
        }

        // 휴대폰 미리보기에 글 창의 커서 위치를 알림
        void PhoneCaret()
        {
            if (phone == null || ed.Composing || !ed.IsHandleCreated) return;
            string t = ed.Text;
            int caret = Math.Min(ed.SelectionStart, t.Length);
            int ln = TextOps.LineOf(t, caret);
            phone.SetCaret(ln, caret - TextOps.LineStart(t, ln), ed.Focused && ed.SelectionLength == 0);
            if (TestView != null && ed.TextLength > 0)
                PhoneReport(TextOps.LineOf(t, Math.Max(0, Math.Min(ed.GetCharIndexFromPosition(new Point(4, 4)), t.Length))));
        }

        /// <summary>
        /// The character under (4,4) is taken as the editor's top-left text; its line and column
        /// position the phone.
        /// </summary>
        void PhoneFollowScroll()
        {
            if (phone == null || !rightHost.Visible || !phonePane.Visible || ed.TextLength == 0) return;
            int cp = ed.GetCharIndexFromPosition(new Point(4, 4));
            string t = ed.Text;
            cp = Math.Max(0, Math.Min(cp, t.Length));
            int ln = TextOps.LineOf(t, cp);
            phone.ScrollToSource(ln, cp - TextOps.LineStart(t, ln));
            PhoneReport(ln);
        }

        // 테스트용 — 휴대폰 쪽 맨 윗자리와 글 창 맨 윗줄, 화면 위치를 남김
        void PhoneReport(int edLine)
        {
            int v, c;
            phone.TopSource(out v, out c);
            phone.AccessibleName = string.Format("휴대폰 미리보기 위={0}:{1} 글창위={2}", v, c, edLine);
            if (TestView == null) return;
            try
            {
                Rectangle r = phone.RectangleToScreen(phone.ClientRectangle);
                File.WriteAllText(Path.Combine(AppInfo.DataDir, "phone_state.txt"),
                    v + " " + c + " " + edLine + " " + r.Left + " " + r.Top + " " + r.Right + " " + r.Bottom);
            }
            catch { }
        }

        // 휴대폰을 굴리면 글 창도 따라 움직임
        void EditorFollowPhone()
        {
            if (ed.Composing || !ed.IsHandleCreated || ed.TextLength == 0) return;
            int v, c;
            phone.TopSource(out v, out c);
            string t = ed.Text;
            int st = TextOps.LineStart(t, v);
            int nx = t.IndexOf('\n', st);
            if (nx < 0) nx = t.Length;
            int pos = Math.Min(st + c, nx);
            Point sc = ed.ScrollPos;
            int y = ed.GetPositionFromCharIndex(pos).Y;
            ed.ScrollPos = new Point(sc.X, Math.Max(0, sc.Y + y - 2));
            lastEdScroll = ed.ScrollPos;
            PhoneReport(TextOps.LineOf(t, Math.Max(0, Math.Min(ed.GetCharIndexFromPosition(new Point(4, 4)), t.Length))));
            if (gutter.Visible) gutter.Invalidate();
            SyncOld(false);
        }

        /// <summary>
        /// Converts the clicked source line and column to a character index, clamped to that line's
        /// end. The caret moves without moving the viewport, and scrolls only when the caret falls
        /// above the top or within 20 px of the bottom.
        /// </summary>
        void PhoneClicked(int src, int col)
        {
            if (ed.Composing || mainB.Doc == null) return;
            string t = ed.Text;
            int st = TextOps.LineStart(t, src);
            int nx = t.IndexOf('\n', st);
            if (nx < 0) nx = t.Length;
            int pos = Math.Min(st + col, nx);
            // 클릭해도 화면을 옮기지 않고 커서만 둠 (커서가 화면 밖이면 그때만 스크롤)
            Point sc = ed.ScrollPos;
            ed.Focus();
            ed.Select(pos, 0);
            ed.ScrollPos = sc;
            int y = ed.GetPositionFromCharIndex(pos).Y;
            if (y < 0 || y > ed.ClientSize.Height - 20) ed.ScrollToCaret();
            phone.Follow(src);
            PhoneCaret();
        }

        /// <summary>
        /// Finds the current editor's top line and its aligned old line, then scrolls the old
        /// editor so that line sits at the same partial offset. Without force, differences under 2
        /// px are left. Any exception ends the sync quietly, and the flag is always cleared.
        /// </summary>
        void SyncOld(bool force)
        {
            if (syncing || compareRev <= 0 || cmpMap == null || cmpNewStarts == null || cmpOldStarts == null) return;
            if (ed.Composing || !oldEd.IsHandleCreated || cmpMap.Length == 0 || cmpOldStarts.Length == 0) return;
            syncing = true;
            try
            {
                // 지금 글 창의 맨 윗줄이 어디쯤인지 (글자 위치로)
                int ch = ed.GetCharIndexFromPosition(new Point(2, 2));
                int li = Array.BinarySearch(cmpNewStarts, ch);
                if (li < 0) li = Math.Max(0, ~li - 1);
                if (li >= cmpMap.Length) li = cmpMap.Length - 1;
                int len = ed.TextLength, lenOld = oldEd.TextLength;
                if (len == 0 || lenOld == 0) return;
                // 지금 글의 윗줄이 창 안에서 몇 픽셀 더 스크롤됐는지 (두 줄이 같이 움직이게)
                int offset = -ed.GetPositionFromCharIndex(Math.Min(cmpNewStarts[li], len - 1)).Y;
                if (offset < 0) offset = 0;
                int oi = Math.Max(0, Math.Min(cmpMap[li], cmpOldStarts.Length - 1));
                // Scrolling by this y brings the aligned old line to the top minus the same
                // offset.
                int target = oldEd.GetPositionFromCharIndex(Math.Min(cmpOldStarts[oi], lenOld - 1)).Y + offset;
                if (!force && Math.Abs(target) < 2) return;   // 거의 맞으면 그대로
                Point sc = oldEd.ScrollPos;
                oldEd.ScrollPos = new Point(sc.X, Math.Max(0, sc.Y + target));
                if (oldGutter.Visible) oldGutter.Invalidate();
                // 진단: 두 창의 맨 윗줄(빈 줄은 건너뜀)을 파일로 남김
                if (SyncLog != null)
                    try
                    {
                        int och = oldEd.GetCharIndexFromPosition(new Point(2, 2));
                        int ooi = Array.BinarySearch(cmpOldStarts, och);
                        if (ooi < 0) ooi = Math.Max(0, ~ooi - 1);
                        int newTop = li;
                        while (newTop < cmpNewLines.Length - 1 && cmpNewLines[newTop].Trim().Length == 0) newTop++;
                        int oldTop = ooi;
                        while (oldTop < cmpOldLines.Length - 1 && cmpOldLines[oldTop].Trim().Length == 0) oldTop++;
                        File.AppendAllText(SyncLog, cmpNewLines[newTop].Trim() + "\t" + cmpOldLines[oldTop].Trim() + "\n", new System.Text.UTF8Encoding(false));
                    }
                    catch { }
            }
            catch { }
            finally { syncing = false; }
        }

        // ═══════════════ 단락 번호 (저장되는 글에는 안 들어감) ═══════════════
        void ToggleParaNum()
        {
            settings.ParaNum = !settings.ParaNum;
            settings.Save();
            ApplySettings();
            status.Flash(settings.ParaNum ? "단락 번호를 보입니다 · 화면에만 보이고 글에는 안 들어갑니다 (Ctrl+L)" : "단락 번호를 감췄습니다 (Ctrl+L)", 4);
        }

        // ═══════════════ rev 메뉴 ═══════════════
        ContextMenuStrip RevMenu()
        {
            ContextMenuStrip cm = NewMenu();
            Doc d = mainB.Doc;
            if (d == null) return cm;
            foreach (RevInfo r in d.Revs.Where(x => x.N != d.Rev).OrderByDescending(x => x.N))
            {
                string text = "rev " + r.N + " · " + WhenText(r.Time) + " · " + TextOps.N(r.Chars) + "자" + (string.IsNullOrEmpty(r.Note) || r.Note == "처음" ? "" : " (" + r.Note + ")");
                int n = r.N;
                cm.Items.Add(new ToolStripMenuItem(text, null, (o, e) => OpenCompare(n)) { Checked = n == compareRev });
            }
            return cm;
        }

        /// <summary>
        /// Flushes, then asks with the number the reverted text is expected to get: one past the
        /// larger of the current rev and the highest listed rev. With rev 3 current and revs up to
        /// 5, that is 6. The flash afterwards uses the rev that RevertTo actually produced.
        /// </summary>
        void RevertToCompare()
        {
            Doc d = mainB.Doc;
            if (d == null || compareRev <= 0) return;
            mainB.Flush();
            int newest = Math.Max(d.Rev, d.Revs.Count == 0 ? 0 : d.Revs.Max(r => r.N));
            int nextN = newest + 1;   // 되돌린 글이 받을 번호
            if (!Ui.Confirm(this, "rev " + compareRev + " 글로 되돌릴까요?\n\n지금 글은 rev " + d.Rev + "에 그대로 남고, 되돌린 글은 rev " + nextN + "이 됩니다.")) return;
            try
            {
                d.RevertTo(compareRev);
                mainB.Reload();
                SaveJson();
                msTree.RefreshDoc(d);
                UpdateHeader(); UpdateCounts(); UpdatePhone();
                UpdateCompareMarks();
                status.Flash("rev " + compareRev + "로 되돌렸습니다 (rev " + d.Rev + ")", 5);
            }
            catch (Exception ex) { SaveFailed(mainB, ex); }
        }

        /// <summary>
        /// Flushing may create a new rev, so it stops if the compared rev has become current or no
        /// longer exists. The prompt explains renumbering: deleting rev 2 with newest 5 reads "rev
        /// 3 → rev 2, … rev 5 → rev 4".
        /// </summary>
        void DeleteCompareRev()
        {
            Doc d = mainB.Doc;
            if (d == null || compareRev <= 0) return;
            int n = compareRev;
            mainB.Flush();   // 방금 고친 것을 먼저 저장 (새 rev가 생길 수 있음)
            if (n == d.Rev || d.RevInfoOf(n) == null) return;
            int newest = Math.Max(d.Rev, d.Revs.Max(r => r.N));
            string ren = n < newest ? "\n뒤의 rev는 번호가 하나씩 당겨집니다 (rev " + (n + 1) + " → rev " + n
                + (newest > n + 1 ? ", … rev " + newest + " → rev " + (newest - 1) : "") + ")." : "";
            if (!Ui.Confirm(this, "이전 버전(rev " + n + ")을 지울까요?\n\n지운 버전은 윈도우 휴지통으로 갑니다." + ren)) return;
            try
            {
                d.DeleteRev(n);
                // The binding is told that rev numbers moved after the deletion.
                mainB.RevsRenumbered();
                SaveJson();
                msTree.RefreshDoc(d); matTree.RefreshDoc(d);
                UpdateHeader();
                // Compare moves to the closest earlier rev, or else to the first rev at or after
                // the deleted number, which is where the renumbered successor now sits; with none
                // left, compare closes.
                int next = d.Revs.Where(r => r.N < n && r.N != d.Rev).Select(r => r.N).DefaultIfEmpty(-1).Max();
                if (next <= 0)
                    next = d.Revs.Where(r => r.N >= n && r.N != d.Rev).Select(r => r.N).DefaultIfEmpty(-1).Min();
                if (next > 0) OpenCompare(next);
                else CloseCompare();
                msTree.Invalidate();
                status.Flash("이전 버전(rev " + n + ")을 지웠습니다 · 지금 글은 rev " + d.Rev, 5);
            }
            catch (Exception ex) { SaveFailed(mainB, ex); }
        }

        // ═══════════════ 집중 모드 ═══════════════
        void SetFocusMode(bool on)
        {
            if (on == focusOn) return;
            if (on && compareRev > 0) CloseCompare();
            focusOn = on;
            SuspendLayout();
            if (on)
            {
                prevBorder = FormBorderStyle;
                prevState = WindowState;
                prevBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                toolbar.Visible = false; status.Visible = false;
                centerHead.Visible = false;
                split1.Panel1Collapsed = true; split2.Panel2Collapsed = true;
                focusTop.Visible = focusBottom.Visible = true;
                // 이미 최대화된 창이면 한 번 되돌린 뒤 테두리 없이 다시 최대화
                if (WindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Normal; }
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                Activate();
                focusTitle.Text = mainB.Doc != null ? mainB.Doc.Title : "";
                SetEdFont(FocusFont());
                ApplyFocusColors();
                UpdateFocusHint();
            }
            else
            {
                toolbar.Visible = true; status.Visible = true;
                centerHead.Visible = compareRev <= 0;
                // The right pane comes back only if it was not hidden, including a hide chosen
                // during focus mode.
                split1.Panel1Collapsed = false; split2.Panel2Collapsed = settings.RightHidden;
                focusTop.Visible = focusBottom.Visible = false;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = prevBorder;
                Bounds = prevBounds;
                WindowState = prevState;
                Theme.Normal(ed, Color.White, SystemColors.WindowText);
                Theme.Normal(edHost, Color.White);
                Theme.Normal(edClip, Color.White);
                Theme.Normal(gutter, Color.White);
                gutter.Fore = Color.FromArgb(140, 146, 158);
                gutter.RawFore = false;
                gutter.Invalidate();
                btnFocus.Look = ButtonLook.Tool;
                SetEdFont(new Font(settings.FontName, settings.FontSize * Ui.Scale));
                UpdatePhone();
            }
            ResumeLayout(true);
            LayoutEditorPadding();
            UpdateEmptyState();
            ed.Focus();
            ed.ScrollToCaret();
        }

        /// <summary>
        /// Focus colors apply to the editor and its frames. Gutter numbers are blended 60% toward
        /// the background and title and hint 45%, so they stay fainter than the text.
        /// </summary>
        void ApplyFocusColors()
        {
            Color back = settings.FocusBack, fore = settings.FocusFore;
            Theme.Raw(ed, back, fore);
            Theme.Raw(edHost, back);
            Theme.Raw(edClip, back);
            Theme.Raw(gutter, back);
            gutter.Fore = Blend(fore, back, 0.6f);
            gutter.RawFore = true;
            gutter.Invalidate();
            Theme.Raw(focusTop, back);
            Theme.Raw(focusBottom, back);
            Theme.Raw(focusTitle, null, Blend(fore, back, 0.45f));
            Theme.Raw(focusHint, null, Blend(fore, back, 0.45f));
            Theme.Raw(focusCount, back);
            focusBottom.Invalidate(); focusCount.Invalidate();
        }

        // 글 창 여백 (집중 모드는 설정한 폭으로 가운데에)
        void LayoutEditorPadding()
        {
            float k = Ui.K(this);
            if (focusOn)
            {
                int w = (int)(settings.FocusWidth * k);
                int side = Math.Max((int)(30 * k), (edHost.Width - w) / 2);
                edHost.Padding = new Padding(side, (int)(40 * k), side, (int)(10 * k));
            }
            else if (compareRev > 0)
                edHost.Padding = new Padding((int)(18 * k), (int)(14 * k), (int)(12 * k), (int)(6 * k));
            else
                edHost.Padding = new Padding((int)(36 * k), (int)(22 * k), (int)(18 * k), (int)(6 * k));
            LayoutEd();
        }

        // ed는 보이는 만큼만 — 단락 번호는 ed 왼쪽에
        void LayoutEd()
        {
            if (edClip == null) return;
            int cw = edClip.ClientSize.Width, ch = edClip.ClientSize.Height;
            int gw = settings.ParaNum ? (int)(44 * Ui.K(this)) : 0;
            if (gutter != null)
            {
                gutter.Visible = gw > 0;
                if (gw > 0) gutter.SetBounds(0, 0, gw, ch);
            }
            int w = Math.Max(10, cw - gw);
            // 집중 모드: 세로 스크롤바는 보이는 폭 밖으로 밀고, 줄바꿈 폭은 RightMargin으로 고정
            if (focusOn)
            {
                // In focus mode the editor is widened by the scrollbar width plus 2, so edClip
                // cuts the scrollbar off. RightMargin keeps line wrapping at the visible width, at
                // least 50. Mono ignores RightMargin, so there the scrollbar is always kept, and
                // lines wrap beside it, inside the visible width.
                int capsW = SystemInformation.VerticalScrollBarWidth;
                ed.SetBounds(gw, 0, w + capsW + 2, ch);
                ed.RightMargin = Math.Max(50, w - 2);
                if (PlainEditor.OnMono) ed.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
            }
            else
            {
                ed.SetBounds(gw, 0, w, ch);
                if (ed.RightMargin != 0) ed.RightMargin = 0;
                if (PlainEditor.OnMono) ed.ScrollBars = RichTextBoxScrollBars.Vertical;
            }
        }

        // ═══════════════ 휴대폰 전체 화면 ═══════════════
        void ShowPhoneFull(PhoneMode? mode)
        {
            if (mode.HasValue) settings.PhoneFullMode = mode.Value == PhoneMode.Page ? "page" : "scroll";
            using (PhoneFullForm f = new PhoneFullForm(settings, ed.Text, ed.CaretLine))
            {
                if (Shot.On) Shot.Attach(f, Screen.PrimaryScreen.Bounds.Size);
                f.ShowDialog(this);
            }
            settings.Save();   // 화면 글씨를 조절해 둔 값은 창을 닫을 때 저장함
            ApplyPhoneLook();
        }

        // ═══════════════ 찾기·바꾸기 ═══════════════
        void ShowFind()
        {
            if (find == null || find.IsDisposed) find = new FindForm(() => ActiveEditor);
            if (!find.Visible) find.Show(this);
            find.Activate();
            find.Begin(ActiveEditor.SelectedText);
        }

        /// <summary>
        /// The report carries the collected error list and, when a work is open, its document count
        /// and the current rev.
        /// </summary>
        void ShowReport()
        {
            string info = work != null ? string.Format("작품: 문서 {0}개 · 지금 문서 rev {1}", work.AllDocs().Count(), mainB.Doc?.Rev) : null;
            using (ReportForm f = new ReportForm(settings, errors, info)) f.ShowDialog(this);
        }

        /// <summary>
        /// Cancel restores the theme toggles the dialog may have previewed. OK copies each setting,
        /// applies the theme, saves the work goal if it changed, and reapplies editors and preview.
        /// A changed root, compared case-insensitively without trailing backslashes, runs
        /// ChangeRoot last, and a tutorial request is deferred until the dialog is gone.
        /// </summary>
        void ShowSettings()
        {
            using (SettingsForm f = new SettingsForm(settings, work != null ? work.Goal : 5500, work != null ? work.Title : ""))
            {
                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    // 취소: 미리보기로만 바꿔 본 테마 값을 되돌림
                    Theme.ExcludePhone = settings.PhoneLight;   // 미리보기로만 바꿔 본 토글도 되돌림
                    Theme.ExcludeFolder = settings.FolderLight;
                    Theme.Set(Theme.Resolve(settings.ThemeMode));
                    phone.Invalidate();
                    return;
                }
                string oldRoot = settings.RootDir;
                bool rooted = !string.Equals(f.S.RootDir.TrimEnd('\\'), oldRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                settings.FontName = f.S.FontName; settings.FontSize = f.S.FontSize; settings.LineSpacing = f.S.LineSpacing;
                settings.AutoIndent = f.S.AutoIndent;
                settings.FocusBack = f.S.FocusBack; settings.FocusFore = f.S.FocusFore;
                settings.FocusWidth = f.S.FocusWidth; settings.FocusFontSize = f.S.FocusFontSize;
                settings.PhoneWidth = f.S.PhoneWidth; settings.PhoneFont = f.S.PhoneFont;
                settings.ThemeMode = f.S.ThemeMode;
                settings.PhoneLight = f.S.PhoneLight;
                settings.FolderLight = f.S.FolderLight;
                Theme.ExcludePhone = settings.PhoneLight;
                Theme.ExcludeFolder = settings.FolderLight;
                Theme.Set(Theme.Resolve(settings.ThemeMode));
                UpdatePhoneLightLink();
                phone.Invalidate();
                if (work != null && f.WorkGoal != work.Goal) { work.Goal = f.WorkGoal; SaveJson(); }
                settings.Save();
                ApplySettings();
                UpdateCounts();
                UpdatePhone();
                if (rooted) ChangeRoot(oldRoot, f.S.Root, f.S.RootDir);
                if (f.WantTutorial) BeginInvoke(new Action(ShowTutorial));
            }
        }

        // 작품 폴더를 바꿈: 작품을 새 폴더로 옮기거나 새 폴더에서 새로 시작
        void ChangeRoot(string oldRoot, string newRootSetting, string newRoot)
        {
            List<string> olds = new List<string>();
            try { if (Directory.Exists(oldRoot)) olds.AddRange(Directory.GetDirectories(oldRoot).Where(Work.IsWork).OrderBy(x => x)); }
            catch { }
            int choice = 1;
            if (olds.Count > 0)
            {
                choice = Ui.Choice(this, "작품 폴더 바꾸기",
                    "지금 폴더에 작품이 " + olds.Count + "개 있습니다. 새 폴더로 어떻게 할까요?\n\n지금: " + oldRoot + "\n새 폴더:",
                    newRoot,
                    "작품 옮기기: 작품 폴더를 이전 버전까지 통째로 새 폴더로 옮깁니다.\n새로 시작: 지금 작품은 그대로 두고, 새 폴더에서 처음부터 시작합니다.",
                    "작품 옮기기", "새로 시작", "취소");
                if (choice != 0 && choice != 1) { status.Flash("작품 폴더는 그대로 두었습니다", 5); return; }
            }
            try { Directory.CreateDirectory(newRoot); }
            catch (Exception ex) { Ui.Info(this, "폴더를 만들 수 없습니다.\n" + newRoot + "\n\n" + ex.Message + "\n\n작품 폴더는 그대로 두었습니다."); return; }
            string curDir = work != null ? work.Dir : null;
            mainB.Close(); matB.Close();
            if (work != null && work.AllDocs().Any(d => d.NeedsJson)) SaveJson();

            workLock?.Dispose(); workLock = null;   // 옮기는 동안 잠금을 풂
            settings.Root = newRootSetting;
            settings.Setup = true;
            if (choice == 0)
            {
                // 옮기기 — 새 폴더에 이미 같은 이름이 있으면 덮어쓰지 않고 건드리지 않음
                List<string> moved = new List<string>(), skipped = new List<string>(), failed = new List<string>();
                string reopen = null;
                foreach (string src in olds)
                {
                    string name = Path.GetFileName(src);
                    string dst = Path.Combine(newRoot, name);
                    if (Directory.Exists(dst) || File.Exists(dst)) { skipped.Add(name); continue; }
                    try
                    {
                        MoveDir(src, dst);
                        moved.Add(name);
                        if (curDir != null && string.Equals(curDir.TrimEnd('\\'), src.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) reopen = dst;
                        for (int i = 0; i < settings.Recent.Count; i++)
                            if (string.Equals(settings.Recent[i], src, StringComparison.OrdinalIgnoreCase)) settings.Recent[i] = dst;
                    }
                    catch (Exception ex) { failed.Add(name + " (" + ex.Message + ")"); }
                }
                settings.Save();
                if (reopen != null) OpenWork(reopen);
                else if (curDir != null && Work.IsWork(curDir)) OpenWork(curDir);   // 지금 열린 작품은 건드리지 않았으면 그대로
                else OpenFirstInRoot();
                string msg = "작품 " + moved.Count + "개를 새 폴더로 옮겼습니다.\n" + newRoot;
                if (skipped.Count > 0) msg += "\n\n새 폴더에 같은 이름이 있어 옮기지 않은 작품:\n- " + string.Join("\n- ", skipped.ToArray());
                if (failed.Count > 0) msg += "\n\n옮기지 못한 작품(그 자리에 그대로 있음):\n- " + string.Join("\n- ", failed.ToArray());
                Ui.Info(this, msg);
            }
            else
            {
                // Starting fresh clears the last work and document so OpenFirstInRoot does not
                // return to the old folder.
                settings.LastWork = ""; settings.LastDoc = "";
                settings.Save();
                OpenFirstInRoot();
                status.Flash("새 작품 폴더에서 시작합니다: " + newRoot + " (전 폴더의 작품은 그대로)", 8);
            }
        }

        // 다른 드라이브로는 Directory.Move가 안 됨 → 복사하고 크기가 같을 때만 원본을 지움
        static void MoveDir(string src, string dst)
        {
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(src)), Path.GetPathRoot(Path.GetFullPath(dst)), StringComparison.OrdinalIgnoreCase))
            { Directory.Move(src, dst); return; }
            try
            {
                CopyDir(src, dst);
                long a = DirSize(src), b = DirSize(dst);
                if (a != b) throw new IOException("복사한 크기가 다릅니다 (" + a + " / " + b + ")");
            }
            catch { try { Directory.Delete(dst, true); } catch { } throw; }
            Directory.Delete(src, true);
        }

        /// <summary>
        /// Recursive copy; File.Copy without overwrite throws if a file already exists at the
        /// target.
        /// </summary>
        static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        /// <summary>
        /// Total byte length of all files at any depth, the check MoveDir relies on.
        /// </summary>
        static long DirSize(string d)
        {
            return Directory.GetFiles(d, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        // 바깥에서 바뀐 파일과 받은 글을 주기적으로 확인
        void WatchOutside()
        {
            if (work == null || watching) return;
            watching = true;
            try
            {
                if (work.ReloadTreeIfChanged()) RebuildTrees();
                CheckOpen(mainB);
                CheckOpen(matB);
                List<Doc> changed = work.TakeExternalChanges();
                bool grew = work.AdoptNewFiles();
                int docN = work.AllDocs().Count();
                List<Doc> inbox = TakeInboxOpen();
                if (work.AllDocs().Count() != docN) grew = true;   // 받는 동안 새 문서가 생김
                if (grew) RebuildTrees();
                else foreach (Doc d in changed.Concat(inbox)) { msTree.RefreshDoc(d); matTree.RefreshDoc(d); }
                ShowNotices();
            }
            catch (Exception ex) { errors.Add("바깥 수정 확인: " + ex.Message); }
            finally { watching = false; }
        }

        // 받은 글이 열린 문서를 바꾸면, 고치던 글은 먼저 rev로 남기고 편집창을 다시 불러옴
        List<Doc> TakeInboxOpen()
        {
            Dictionary<Doc, int> kept = new Dictionary<Doc, int>();
            List<Doc> done = work.TakeInbox(d =>
            {
                foreach (DocBinding b in new[] { mainB, matB })
                    if (b.Doc == d && b.Dirty && !kept.ContainsKey(d))
                    {
                        d.SaveRevOnly(b.Ed.Text);
                        kept[d] = d.Rev;
                    }
            }, 1500);
            foreach (DocBinding b in new[] { mainB, matB })
            {
                Doc d = b.Doc;
                if (d == null || !done.Contains(d)) continue;
                b.Reload();
                int rv;
                if (kept.TryGetValue(d, out rv))
                    work.Notices.Add("'" + d.Title + "' 고치던 글은 rev " + rv + "에 남아 있습니다");
                if (b == mainB)
                {
                    UpdateHeader(); UpdateCounts(); UpdatePhone();
                    if (compareRev > 0) UpdateCompareMarks();
                }
            }
            return done;
        }

        /// <summary>
        /// A read error skips this check until the next tick. Identical text just records the disk
        /// state. Otherwise unsaved edits are saved as a rev first, the disk text is taken as a new
        /// rev, the binding reloads and a notice reports both rev numbers.
        /// </summary>
        void CheckOpen(DocBinding b)
        {
            Doc d = b.Doc;
            if (d == null || !d.ChangedOnDisk()) return;
            string t;
            try { t = Doc.FromFile(File.ReadAllText(d.FullPath, Encoding.UTF8)); }
            catch { return; }
            if (t == d.Text) { d.Remember(); return; }
            int kept = -1;
            if (b.Dirty)
            {
                // 고치던 글은 rev로 남김
                d.SaveRevOnly(b.Ed.Text);
                kept = d.Rev;
            }
            d.TakeExternal(t, "바깥 수정", null);
            b.Reload();
            SaveJson();
            msTree.RefreshDoc(d); matTree.RefreshDoc(d);
            work.Notices.Add("'" + d.Title + "'가 바깥에서 바뀌어 rev " + d.Rev + "로 불러왔습니다" + (kept > 0 ? " · 고치던 글은 rev " + kept + "에 남아 있습니다" : ""));
            if (b == mainB) { UpdateHeader(); UpdateCounts(); UpdatePhone(); if (compareRev > 0) UpdateCompareMarks(); }
        }

        /// <summary>
        /// Flashes the newest notice, with the count of others when there are several (three
        /// notices show the last plus "외 2건"), then clears the list.
        /// </summary>
        void ShowNotices()
        {
            if (work == null || work.Notices.Count == 0) return;
            status.Flash(work.Notices.Count > 1 ? work.Notices[work.Notices.Count - 1] + " 외 " + (work.Notices.Count - 1) + "건" : work.Notices[work.Notices.Count - 1], 10);
            work.Notices.Clear();
        }

        /// <summary>
        /// Returning true consumes the key. Escape leaves focus mode before closing compare and
        /// otherwise passes on; F12 is consumed but ignored in focus mode; Ctrl with plus or minus
        /// is handled only in focus mode and otherwise goes to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Control | Keys.S: SaveNow(); return true;
                case Keys.F11: SetFocusMode(!focusOn); return true;
                case Keys.F12: if (!focusOn) SetRightShown(settings.RightHidden); return true;
                case Keys.Escape:
                    if (focusOn) { SetFocusMode(false); return true; }
                    if (compareRev > 0) { CloseCompare(); return true; }
                    break;
                case Keys.Control | Keys.F:
                case Keys.Control | Keys.H: ShowFind(); return true;
                case Keys.F3: if (find != null) find.FindNext(true); return true;
                case Keys.Shift | Keys.F3: if (find != null) find.FindNext(false); return true;
                case Keys.Control | Keys.N: lastTree = msTree; NewDoc(); return true;
                case Keys.Control | Keys.OemCloseBrackets: IndentChange(true); return true;   // 들여쓰기 +
                case Keys.Control | Keys.OemOpenBrackets: IndentChange(false); return true;   // 들여쓰기 −
                case Keys.Control | Keys.L: ToggleParaNum(); return true;                    // 단락 번호
                case Keys.Control | Keys.Oemplus:
                case Keys.Control | Keys.Add: if (focusOn) { FocusFontStep(1); return true; } break;
                case Keys.Control | Keys.OemMinus:
                case Keys.Control | Keys.Subtract: if (focusOn) { FocusFontStep(-1); return true; } break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
