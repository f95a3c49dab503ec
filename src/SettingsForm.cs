/*
 * Builds a modal dialog that edits the object returned by `s.Clone()` and a per-work character
 * goal, then hands both back through the public fields `S` and `WorkGoal`. The constructor calls
 * `Build`, which puts the controls into a two-column scrolling table and wires their handlers.
 * Theme mode, the two dark-mode exclusion boxes and colour choices write into `S` as soon as they
 * change. Font, sizes, spacing, indent, widths, goal and folder reach `S` or `WorkGoal` only
 * through `Collect`, which runs just before the OK and tutorial buttons close the dialog with
 * `DialogResult.OK`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalvaVex
{
    // 설정 창. 확인을 누르면 S·WorkGoal 에 결과가 담깁니다.
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Set once in the constructor from `s.Clone()`; the caller reads it after the dialog
        /// closes.
        /// </summary>
        public readonly Settings S;                                // 편집 대상 (복사본)
        /// <summary>
        /// Starts as the constructor's `workGoal` argument and is overwritten from `nGoal` only in
        /// `Collect`.
        /// </summary>
        public int WorkGoal;                                       // 목표 글자 수 (항상 작품 기본 — 맡김)
        /// <summary>
        /// Becomes true only through the tutorial button, which also closes the dialog with OK.
        /// </summary>
        public bool WantTutorial;

        private ComboBox cbFont;
        private NumericUpDown nSize;
        private NumericUpDown nSpacing;
        private NumericUpDown nFocusW;
        private NumericUpDown nFocusF;
        private NumericUpDown nPhoneW;
        private NumericUpDown nPhoneF;
        private NumericUpDown nGoal;
        private CheckBox chkIndent;
        private Panel swBack;
        private Panel swFore;
        private Panel focusSample;
        private TextBox txtRoot;
        private Button btnStart;
        private Button btnStartUn;
        private RoundButton btnThemeAuto;
        private RoundButton btnThemeLight;
        private RoundButton btnThemeDark;
        private CheckBox chkPhoneLight;
        private CheckBox chkFolderLight;

        /// <summary>
        /// Passed to `Ui.LogoBox` when the bottom strip is built.
        /// </summary>
        private readonly ToolTip tip = new ToolTip();

        public SettingsForm(Settings s, int workGoal, string workTitle)
        {
            S = s.Clone();
            WorkGoal = workGoal;
            // Layout is suspended while `Build` adds every row, then resumed and performed once.
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "설정 - ZalvaVex";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = AppInfo.Panel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(610, 830);

            Build(workTitle);
            ResumeLayout(false);
            PerformLayout();
            // `Shot.Attach` and `Theme.Attach` are called only after `Build` has added every
            // control.
            Shot.Attach(this, new Size(610, 830));
            Theme.Attach(this);
            // 색 견본은 '정해진 색'이라 어두워져도 바꾸지 않습니다
            Theme.Raw(swBack, S.FocusBack, null);
            Theme.Raw(swFore, S.FocusFore, null);
        }

        /* ============================================================ 화면 모드 — 자동이 기본, 직접 밝게/어둡게 고를 수도 */
        private void SetThemeMode(string mode)
        {
            // The mode goes into `S` at once and the resolved theme is applied immediately, before
            // OK or Cancel. Exactly one button gets the accent look; for example, "dark"
            // highlights only `btnThemeDark`.
            S.ThemeMode = mode;
            btnThemeAuto.Look = mode == "auto" ? ButtonLook.AccentSolid : ButtonLook.Normal;
            btnThemeLight.Look = mode == "light" ? ButtonLook.AccentSolid : ButtonLook.Normal;
            btnThemeDark.Look = mode == "dark" ? ButtonLook.AccentSolid : ButtonLook.Normal;
            Theme.Set(Theme.Resolve(mode));
        }

        /* ============================================================ 구성 */
        private Label Head(string t)
        {
            // Section heading: bold, navy, with a larger top margin to separate groups.
            return new Label { Text = t, AutoSize = true, Font = Ui.Bold, ForeColor = AppInfo.Navy, Margin = new Padding(0, 10, 0, 4) };
        }
        private Label L(string t)
        {
            return new Label { Text = t, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 4) };
        }
        private Label Dim(string t)
        {
            return new Label { Text = t, AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small, Anchor = AnchorStyles.Left, Margin = new Padding(6, 6, 0, 4) };
        }
        private NumericUpDown Num(decimal min, decimal max, decimal v, int dec = 0, decimal inc = 1)
        {
            // `Minimum` and `Maximum` are set before `Value`, and `v` is clamped into that range,
            // because `NumericUpDown` throws when `Value` lies outside it. For example, a stored
            // `FocusWidth` of 2400 with max 2000 shows 2000, and `Collect` then saves 2000.
            return new NumericUpDown
            {
                Minimum = min, Maximum = max, DecimalPlaces = dec, Increment = inc,
                Value = Math.Max(min, Math.Min(max, v)), Width = 80,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 0, 3)
            };
        }

        private FlowLayoutPanel Row(params Control[] cs)
        {
            // `WrapContents` false keeps a row's controls on one line; `AutoSize` lets the row
            // size to its contents inside the table cell.
            var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Anchor = AnchorStyles.Left };
            f.Controls.AddRange(cs);
            return f;
        }

        private void Build(string workTitle)
        {
            // Column one sizes to its labels and column two takes the remaining width;
            // `AutoScroll` lets the rows scroll when they exceed the fixed client area.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18, 8, 18, 12),
                AutoScroll = true
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Adds one auto-sized row. A lone control spans both columns (headings, notes, the
            // indent box), while a pair fills the label cell and then the value cell.
            void Add(Control a, Control b = null)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                if (b == null) { root.Controls.Add(a); root.SetColumnSpan(a, 2); }
                else { root.Controls.Add(a); root.Controls.Add(b); }
            }

            // Each button's lambda captures its own mode string and passes it to `SetThemeMode`.
            RoundButton ModeButton(string t, string mode)
            {
                var b = Ui.ToolButton(t, 72);
                b.Margin = new Padding(0, 2, 6, 2);
                b.Click += (o, e) => SetThemeMode(mode);
                return b;
            }

            /* ---------- 화면 */
            Add(Head("화면"));
            {
                btnThemeAuto = ModeButton("자동", "auto");
                btnThemeLight = ModeButton("밝게", "light");
                btnThemeDark = ModeButton("어둡게", "dark");
                Add(L("화면 모드"), Row(btnThemeAuto, btnThemeLight, btnThemeDark));
                // The system setting is read once at build time, so this text does not follow
                // later Windows changes while the dialog is open.
                Add(Dim("자동 = 윈도우 설정(설정 → 개인 설정 → 색 → 앱 모드)을 따라갑니다. 지금 윈도우: " + (Theme.SystemDark() ? "어둡게" : "밝게")));
                chkPhoneLight = new CheckBox
                {
                    Text = "휴대폰 미리보기 (흰 화면 그대로)", AutoSize = true,
                    Checked = S.PhoneLight, Margin = new Padding(0, 4, 14, 2)
                };
                chkFolderLight = new CheckBox
                {
                    Text = "폴더 고르기 창 (윈도우 창 그대로)", AutoSize = true,
                    Checked = S.FolderLight, Margin = new Padding(0, 4, 0, 2)
                };
                // These handlers write `S` and the `Theme` exclusion flags right away instead of
                // waiting for `Collect`. Invalidating the owner together with its children makes
                // it repaint with the new flag.
                chkPhoneLight.CheckedChanged += (o, e) =>
                {
                    S.PhoneLight = chkPhoneLight.Checked;
                    Theme.ExcludePhone = S.PhoneLight;
                    if (Owner != null) Owner.Invalidate(true);
                };
                chkFolderLight.CheckedChanged += (o, e) =>
                {
                    S.FolderLight = chkFolderLight.Checked;
                    Theme.ExcludeFolder = S.FolderLight;
                };
                Add(L("어둡게에서 빼기"), Row(chkPhoneLight, chkFolderLight));
            }
            // Sets the initial highlight without calling `SetThemeMode`, which would also re-apply
            // the theme. If `ThemeMode` matches none of the three strings, no button is
            // highlighted.
            btnThemeAuto.Look = S.ThemeMode == "auto" ? ButtonLook.AccentSolid : ButtonLook.Normal;
            btnThemeLight.Look = S.ThemeMode == "light" ? ButtonLook.AccentSolid : ButtonLook.Normal;
            btnThemeDark.Look = S.ThemeMode == "dark" ? ButtonLook.AccentSolid : ButtonLook.Normal;

            /* ---------- 글 쓰는 창 */
            Add(Head("글 쓰는 창"));
            cbFont = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Anchor = AnchorStyles.Left };
            using (var fams = new System.Drawing.Text.InstalledFontCollection())
            {
                // Names beginning with "@" (Windows' vertical-writing font variants) are skipped,
                // and the rest are sorted alphabetically.
                foreach (var f in fams.Families.Select(x => x.Name).Where(n => !n.StartsWith("@")).OrderBy(n => n)) cbFont.Items.Add(f);
            }
            // A saved font that is not installed is inserted at the top so `SelectedItem` can
            // still select it. A `DropDownList` would otherwise show nothing selected.
            if (!cbFont.Items.Contains(S.FontName)) cbFont.Items.Insert(0, S.FontName);
            cbFont.SelectedItem = S.FontName;
            Add(L("글꼴"), Row(cbFont));

            // The float setting is cast to decimal. One decimal place with 0.5 steps gives 12.0 →
            // 12.5 → 13.0.
            nSize = Num(8, 40, (decimal)S.FontSize, 1, 0.5m);
            Add(L("글자 크기"), Row(nSize, Dim("pt")));

            nSpacing = Num(1, 3, (decimal)S.LineSpacing, 1, 0.1m);
            Add(L("줄 간격"), Row(nSpacing, Dim("배 (처음 값 1.5)")));

            chkIndent = new CheckBox
            {
                Text = "자동 들여쓰기: 엔터 칠 때 띄어쓰기 1칸 (Shift+엔터는 들여쓰기 없이)",
                AutoSize = true, Checked = S.AutoIndent, Margin = new Padding(0, 6, 0, 4)
            };
            Add(chkIndent);

            /* ---------- 집중 모드 */
            Add(Head("집중 모드"));
            // Clicking a swatch opens the colour dialog through `Pick`, using the same setter as
            // the change button beside it.
            swBack = Swatch(S.FocusBack, c => { S.FocusBack = c; UpdateSample(); });
            swFore = Swatch(S.FocusFore, c => { S.FocusFore = c; UpdateSample(); });
            Add(L("배경색"), Row(swBack, Btn("바꾸기", () => Pick(swBack, c => { S.FocusBack = c; UpdateSample(); }))));
            Add(L("글자색"), Row(swFore, Btn("바꾸기", () => Pick(swFore, c => { S.FocusFore = c; UpdateSample(); }))));
            // Each preset sets background and text colour together through `SetFocus`.
            Add(L("미리 정한 색"), Row(
                Btn("어둡게", () => SetFocus(Color.FromArgb(20, 24, 32), Color.FromArgb(226, 228, 233))),
                Btn("밝게", () => SetFocus(Color.FromArgb(250, 250, 248), Color.FromArgb(34, 34, 38))),
                Btn("종이색", () => SetFocus(Color.FromArgb(244, 236, 216), Color.FromArgb(60, 48, 36))),
                Btn("초록 칠판", () => SetFocus(Color.FromArgb(28, 44, 38), Color.FromArgb(222, 232, 222)))));

            focusSample = new Panel { Size = new Size(300, 44), Margin = new Padding(0, 4, 0, 4), Anchor = AnchorStyles.Left };
            // Paints with `S`'s current focus colours and saved font name. A font picked in the
            // combo box does not show here until `Collect` has stored it.
            focusSample.Paint += (o, e) =>
            {
                e.Graphics.Clear(S.FocusBack);
                using (Font f = new Font(S.FontName, 11))
                    TextRenderer.DrawText(e.Graphics, " 비가 그친 아침이었다.", f,
                        new Rectangle(8, 0, focusSample.Width - 8, focusSample.Height), S.FocusFore,
                        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            Add(L("보기"), Row(focusSample));

            // Width moves in 20-pixel steps within 400–2000.
            nFocusW = Num(400, 2000, S.FocusWidth, 0, 20);
            Add(L("글 너비"), Row(nFocusW, Dim("px (화면 가운데에 이 너비로)")));
            nFocusF = Num(8, 60, (decimal)S.FocusFontSize, 1, 0.5m);
            Add(L("글자 크기"), Row(nFocusF, Dim("pt (보통 창과 따로 · 집중 모드에서 Ctrl + / - 로도)")));

            /* ---------- 휴대폰 미리보기 */
            Add(Head("휴대폰 미리보기"));
            nPhoneW = Num(300, 480, S.PhoneWidth, 0, 1);
            nPhoneF = Num(12, 24, S.PhoneFont, 0, 1);
            Add(L("화면 너비"), Row(nPhoneW, Dim("dp (보통 휴대폰 360)")));
            Add(L("글자 크기"), Row(nPhoneF, Dim("dp (연재 앱 보통 16)")));

            /* ---------- 작품 (회차별이 아니라, 이 작품 기본) */
            Add(Head("작품"));
            // Goal range is 0 to 1,000,000 in steps of 100.
            nGoal = Num(0, 1000000, WorkGoal, 0, 100);
            Add(L("목표 글자 수"), Row(nGoal, Dim("자 · '" + workTitle + "' 회차마다 (회차별로 바꾸려면 상태 줄 [목표])")));
            txtRoot = new TextBox { Text = S.RootDir, Width = 300, Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 6, 3) };
            // "Open" creates the folder first and ignores any error from that, so a path that does
            // not exist yet can still be opened.
            Add(L("PC 작품 폴더"), Row(txtRoot, Btn("바꾸기", PickRoot),
                Btn("열기", () => { try { System.IO.Directory.CreateDirectory(txtRoot.Text); } catch { } Ui.OpenFolder(txtRoot.Text); })));
            Add(Dim("작품마다 이 폴더 안에 폴더가 하나씩 생깁니다. 바꾸면 지금 작품을 옮길지, 새로 시작할지 묻습니다."));

            /* ---------- AI 연결 (MCP) */
            Add(Head("AI 연결 (MCP)"));
            Add(L("연결 설정"), Row(Btn("설정 글 복사", () =>
            {
                try
                {
                    // Copies configuration text built from the server executable path. A clipboard
                    // failure is shown with the exception message instead of leaving the handler.
                    Clipboard.SetText(Mcp.ConfigText(Mcp.ServerExe));
                    Ui.Info(this, "AI 연결 설정 글을 복사했습니다.\nAI 도구의 MCP 설정 파일(mcpServers)에 붙여 넣고 그 도구를 다시 켜세요.");
                }
                catch (Exception e) { Ui.Info(this, "복사하지 못했습니다.\n" + e.Message); }
            }), Dim("MCP를 쓰는 AI 도구가 작품을 읽고 판을 넣을 수 있습니다")));
            Add(Dim("이 실행 파일을 옮기거나 새 버전으로 바꾸면 설정 글을 다시 복사해 넣으세요."));

            /* ---------- 프로그램 */
            Add(Head("프로그램"));
            btnStart = new Button { Text = "등록", Width = 70, Margin = new Padding(0, 2, 6, 2) };
            btnStartUn = new Button { Text = "해제", Width = 70, Margin = new Padding(0, 2, 6, 2) };
            // Whether registration succeeds or fails, `UpdateStart` re-reads the real state so
            // both buttons match it.
            btnStart.Click += (o, e) =>
            {
                try { StartMenu.Register(); Ui.Info(this, "시작 메뉴에 등록했습니다.\n시작 → [Maple Studio] → [ZalvaVex]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."); }
                catch (Exception ex) { Ui.Info(this, "등록하지 못했습니다.\n" + ex.Message); }
                UpdateStart();
            };
            // Errors from unregistering are swallowed; the buttons are still refreshed.
            btnStartUn.Click += (o, e) => { try { StartMenu.Unregister(); } catch { } UpdateStart(); };
            Add(L("시작 메뉴"), Row(btnStart, btnStartUn));
            Add(L("사용법"), Row(Btn("사용법 다시 보기", () =>
            {
                // `Collect` runs before closing, so edits made so far come back together with the
                // tutorial request.
                Collect(); WantTutorial = true;
                DialogResult = DialogResult.OK; Close();
            })));
            // Must run after both start-menu buttons exist, since `UpdateStart` changes them.
            UpdateStart();
            var ver = new LinkLabel
            {
                Text = "ZalvaVex " + AppInfo.VersionText + " " + AppInfo.KindText + " · 홈페이지",
                AutoSize = true, LinkColor = AppInfo.Accent, Margin = new Padding(0, 6, 0, 4),
                Anchor = AnchorStyles.Left
            };
            ver.LinkClicked += (o, e) => Ui.OpenUrl("https://writer-home.example/apps/writer/");
            Add(L("버전"), ver);

            /* ---------- 바닥 버튼 */
            Add(new Panel { Height = 28, Width = 10, Margin = new Padding(0) });
            // In the bottom strip the first column takes all spare width, which pushes Cancel and
            // OK to the right edge.
            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, ColumnCount = 3, Height = 58, Padding = new Padding(18, 8, 18, 10),
                BackColor = Color.White
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var logo = Ui.LogoBox(tip, 36);
            var btnCancel = new Button
            {
                Text = "취소", Size = new Size(88, 32), DialogResult = DialogResult.Cancel,
                Anchor = AnchorStyles.Right, Margin = new Padding(0, 0, 8, 0)
            };

            var btnOk = Ui.AccentButton("확인");
            btnOk.Font = Ui.Bold; btnOk.Size = new Size(96, 34);
            // Values are copied from the controls into `S` and `WorkGoal` before the dialog
            // closes.
            btnOk.Click += (o, e) => { Collect(); DialogResult = DialogResult.OK; Close(); };
            bottom.Controls.Add(logo, 0, 0);
            bottom.Controls.Add(btnCancel, 1, 0);
            bottom.Controls.Add(btnOk, 2, 0);
            // `root` is added before `bottom`, so the docked bottom strip takes its height first
            // and the filled table ends above it.
            Controls.Add(root);
            Controls.Add(bottom);
            // Enter triggers OK and Esc triggers Cancel. Cancel closes through its `DialogResult`
            // without calling `Collect`.
            AcceptButton = btnOk; CancelButton = btnCancel;
        }

        /// <summary>
        /// A small clickable colour box; the setter passed in is the one `Pick` calls after a
        /// choice.
        /// </summary>
        private Panel Swatch(Color c, Action<Color> set)
        {
            var p = new Panel
            {
                Size = new Size(46, 24), BackColor = c, BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 3, 8, 3), Cursor = Cursors.Hand
            };
            p.Click += (o, e) => Pick(p, set);
            return p;
        }

        private Button Btn(string t, Action a)
        {
            var b = new Button { Text = t, AutoSize = true, MinimumSize = new Size(64, 26), Margin = new Padding(0, 2, 6, 2) };
            b.Click += (o, e) => a();
            return b;
        }

        /// <summary>
        /// The dialog opens at the swatch's current colour. Anything but OK changes nothing; OK
        /// recolours the swatch through `Theme.Raw` and then calls the setter, which updates `S`
        /// and the sample.
        /// </summary>
        private void Pick(Panel sw, Action<Color> set)
        {
            using (var dlg = new ColorDialog { Color = sw.BackColor, FullOpen = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Theme.Raw(sw, dlg.Color, null);
                set(dlg.Color);
            }
        }

        /// <summary>
        /// Assigns both focus colours at once. The `Theme.Raw` calls keep the two swatches showing
        /// the new colours.
        /// </summary>
        private void SetFocus(Color back, Color fore)
        {
            S.FocusBack = back; S.FocusFore = fore;
            Theme.Raw(swBack, back, null); Theme.Raw(swFore, fore, null);
            UpdateSample();
        }

        private void UpdateSample()
        {
            // `Invalidate` only schedules a repaint; the null check covers a call made before
            // `Build` has created the panel.
            if (focusSample != null) focusSample.Invalidate();
        }

        private void PickRoot()
        {
            // A null result leaves the text box unchanged.
            var p = FolderPicker.Pick(this, "작품 폴더들을 둘 PC 폴더를 고르세요", txtRoot.Text, true);
            if (p != null) txtRoot.Text = p;
        }

        private void UpdateStart()
        {
            // The register button reads "re-register" while registered, and unregister is enabled
            // only in that state.
            bool reg = StartMenu.IsRegistered;
            btnStart.Text = reg ? "다시 등록" : "등록";
            btnStartUn.Enabled = reg;
        }

        /* ---------- 확인: 설정 창이 들고 있는 값을 S 에 옮김 */
        private void Collect()
        {
            // With nothing selected, the previous font name is kept.
            S.FontName = (cbFont.SelectedItem as string) ?? S.FontName;
            S.FontSize = (float)nSize.Value;
            S.LineSpacing = (float)nSpacing.Value;
            S.AutoIndent = chkIndent.Checked;
            S.FocusWidth = (int)nFocusW.Value;
            S.FocusFontSize = (float)nFocusF.Value;
            S.PhoneWidth = (int)nPhoneW.Value;
            S.PhoneFont = (int)nPhoneF.Value;
            // The goal goes to the `WorkGoal` field, not into `S`.
            WorkGoal = (int)nGoal.Value;
            var r = txtRoot.Text.Trim();
            // Trimmed text that equals `DefaultRoot`, ignoring letter case, is stored as an empty
            // string. Any other text is stored trimmed, as typed.
            S.Root = string.Equals(r, AppInfo.DefaultRoot, StringComparison.OrdinalIgnoreCase) ? "" : r;    // 기본 위치면 비워 둠
        }
    }
}
