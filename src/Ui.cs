/*
 * Shared UI helpers for the app. Scaled fonts, DPI lookups and RoundButton factories give the
 * forms a common look. Ask, Choice and ShowNewVersion build small modal dialogs from a one-column
 * TableLayoutPanel with a right-to-left FlowLayoutPanel button row, and Theme.Attach runs on each
 * before it is shown. Info and Confirm use the system MessageBox in the light theme and fall back
 * to Choice in the dark theme. Explorer, folder and URL launchers ignore any failure to start a
 * process, and the system DPI is cached in a static field after its first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ZalvaVex
{
    // UI 도우미와 공용 대화상자.
    internal static class Ui
    {
        /// <summary>
        /// Read once when the class is first used. Every font below and K multiply by it, so a
        /// later change does not resize these fonts.
        /// </summary>
        public static readonly float Scale = Shot.ReadScale();
        /// <summary>
        /// These fonts are static and shared by every form that uses them, so no single form owns
        /// them.
        /// </summary>
        public static readonly Font Font = new Font("맑은 고딕", 9f * Scale);
        public static readonly Font Bold = new Font("맑은 고딕", 9f * Scale, FontStyle.Bold);
        public static readonly Font BigBold = new Font("맑은 고딕", 11f * Scale, FontStyle.Bold);
        public static readonly Font Small = new Font("맑은 고딕", 8.25f * Scale);

        /// <summary>
        /// Sets a 96 DPI baseline so WinForms scales by the actual DPI, and turns scaling off in
        /// Shot mode. FitScreen runs at Load and again at Shown, so a window that changed size in
        /// between is clamped once more.
        /// </summary>
        public static void AutoScale(Form f)
        {
            f.AutoScaleDimensions = new SizeF(96F, 96F);
            f.AutoScaleMode = Shot.On ? AutoScaleMode.None : AutoScaleMode.Dpi;
            f.Load += (o, e) => FitScreen(f);
            f.Shown += (o, e) => FitScreen(f);
        }

        // 창이 화면 작업 영역을 벗어날 때만 줄이거나 옮긴다. 보통 창에는 손대지 않는다.
        public static void FitScreen(Form f)
        {
            try
            {
                // Maximized and minimized windows, and Shot mode, are left untouched.
                if (f.WindowState != FormWindowState.Normal || Shot.On) return;
                Rectangle w = Screen.FromRectangle(f.Bounds).WorkingArea;
                // Width and height shrink to the working area first, so the position clamps below
                // always have room.
                int nw = Math.Min(f.Width, w.Width), nh = Math.Min(f.Height, w.Height);
                // Keeps the window's right edge inside the area, then its left edge. Example: area
                // 0..1920, width 800, Left 1500 gives min(1500, 1120) = 1120; a 2000-wide form
                // becomes 1920 wide with Left 0.
                int nl = Math.Max(w.Left, Math.Min(f.Left, w.Right - nw));
                int nt = Math.Max(w.Top, Math.Min(f.Top, w.Bottom - nh));
                // Bounds is assigned only when a value changed, so an ordinary window gets no
                // extra relayout.
                if (nw != f.Width || nh != f.Height || nl != f.Left || nt != f.Top) f.Bounds = new Rectangle(nl, nt, nw, nh);
            }
            catch { }
        }

        // Control.DeviceDpi(.NET 4.7)는 Mono에 없다 — 있으면 읽고, 없으면 96.
        static readonly System.Reflection.PropertyInfo deviceDpi = typeof(Control).GetProperty("DeviceDpi");
        /// <summary>
        /// Returns 96 for a null control or when the runtime has no DeviceDpi property.
        /// </summary>
        public static int DeviceDpi(Control c) { return c != null && deviceDpi != null ? (int)deviceDpi.GetValue(c) : 96; }

        // 컨트롤의 DPI. 96으로만 알려 오면 시스템 DPI를 쓴다.
        static int sysDpi;
        /// <summary>
        /// A reported 96 is treated as "no real answer", and the system DPI from the desktop
        /// window's Graphics is used instead.
        /// </summary>
        public static int Dpi(Control c)
        {
            int d = DeviceDpi(c);
            if (d != 96) return d;
            // 시스템 DPI는 한 번만 읽어 둔다.
            if (sysDpi == 0)
            {
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) sysDpi = (int)Math.Round(g.DpiX); }
                catch { }
                // A failed read or a value below 96 becomes 96. The field is then nonzero, so the
                // read is never retried.
                if (sysDpi < 96) sysDpi = 96;
            }
            return sysDpi;
        }

        // DPI 배율과 화면 배율을 곱한 값
        public static float K(Control c)
        {
            // Example: a control at 144 DPI with Scale 1.25 gives 144 / 96 * 1.25 = 1.875.
            return Dpi(c) / 96f * Scale;
        }

        // 제목 로고. 누르면 홈페이지를 연다
        public static PictureBox LogoBox(ToolTip tip, int height)
        {
            // The width keeps the logo's aspect ratio. A 400x100 logo at height 32 becomes 32 *
            // 400 / 100 = 128 wide, multiplying before the integer divide.
            Image logo = AppInfo.Logo;
            PictureBox pb = new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(height * logo.Width / logo.Height, height),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 12, 0),
                Anchor = AnchorStyles.Left
            };
            tip.SetToolTip(pb, "홈페이지 연결");
            pb.Click += (s, e) => OpenUrl("https://homepage.example");
            return pb;
        }

        // 강조 버튼
        public static RoundButton AccentButton(string text)
        {
            return new RoundButton { Text = text, Font = BigBold, Size = new Size(150, 42), Anchor = AnchorStyles.Right, Look = ButtonLook.Accent };
        }

        public static RoundButton OutlineButton(string text, int w)
        {
            return new RoundButton { Text = text, Size = new Size(w, 28), Margin = new Padding(0, 0, 6, 0), Look = ButtonLook.Outline };
        }

        public static void ShowInExplorer(string file)
        {
            // The /select switch opens Explorer with the file highlighted. Quotes keep paths with
            // spaces intact, and a failed launch is ignored.
            try { Process.Start("explorer.exe", "/select,\"" + file + "\""); }
            catch { }
        }


        // 한 줄 입력 상자
        public static string Ask(IWin32Window owner, string title, string prompt, string value, bool number = false)
        {
            // Returns the trimmed text on OK and null on Cancel, Esc or close. An OK with a blank
            // box therefore gives "" rather than null.
            using (Form f = new Form
            {
                Text = title, Font = Font,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Icon = AppInfo.AppIcon
            })
            {
                TableLayoutPanel root = new TableLayoutPanel
                {
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1,
                    Padding = new Padding(16, 14, 16, 12),
                };
                Label lb = new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 8) };
                TextBox box = new TextBox { Text = value ?? "", Width = 380, Margin = new Padding(0, 0, 0, 12) };
                // In number mode only digits and control keys such as Backspace are let through.
                // Any other keystroke is marked handled and dropped.
                if (number) box.KeyPress += (s, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
                // A right-to-left flow puts the first control added (Cancel) at the far right,
                // with OK to its left.
                FlowLayoutPanel buttons = new FlowLayoutPanel
                    { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
                Button cancel = new Button { Text = "취소", AutoSize = true, MinimumSize = new Size(80, 28), DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 0, 0) };
                Button ok = new Button { Text = "확인", AutoSize = true, MinimumSize = new Size(80, 28), DialogResult = DialogResult.OK, Margin = new Padding(6, 0, 0, 0) };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                root.Controls.Add(lb, 0, 0);
                root.Controls.Add(box, 0, 1);
                root.Controls.Add(buttons, 0, 2);
                f.Controls.Add(root);
                // Enter maps to OK and Esc to Cancel.
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Focusing and selecting all on Shown lets the user overwrite the prefilled value
                // at once.
                f.Shown += (s, e) => { box.Focus(); box.SelectAll(); };
                Theme.Attach(f);
                // The box is still readable after ShowDialog returns, because the form is disposed
                // only at the end of the using block.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }

        // 단추 여럿 중 고르기(누른 단추 번호, 그냥 닫으면 -1)
        public static int Choice(IWin32Window owner, string title, string message, string strong, string note,
            params string[] buttons)
        {
            using (Form f = new Form
            {
                Text = title, Font = Font,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = owner == null, AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Icon = AppInfo.AppIcon
            })
            {
                // Captured by the button handlers. It stays -1 if the dialog is closed without
                // pressing a button.
                int picked = -1;
                TableLayoutPanel root = new TableLayoutPanel
                {
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1,
                    Padding = new Padding(20, 18, 20, 14),
                };
                // Counts layout rows. Strong and note take a row only when non-empty, and the
                // button row goes in the next free row.
                int r = 0;
                root.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 0, 0, 10) }, 0, r++);
                if (!string.IsNullOrEmpty(strong))
                    root.Controls.Add(new Label { Text = strong, AutoSize = true, MaximumSize = new Size(480, 0), Font = BigBold, ForeColor = AppInfo.Navy, Margin = new Padding(0, 0, 0, 10) }, 0, r++);
                if (!string.IsNullOrEmpty(note))
                    root.Controls.Add(new Label { Text = note, AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = AppInfo.Dim, Margin = new Padding(0, 0, 0, 14) }, 0, r++);
                FlowLayoutPanel row = new FlowLayoutPanel
                    { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
                List<Button> made = new List<Button>();
                for (int i = 0; i < buttons.Length; i++)
                {
                    // Copies the loop variable, because a for loop shares one variable across
                    // iterations and each handler needs its own index.
                    int n = i;
                    Button b = new Button { Text = buttons[i], AutoSize = true, MinimumSize = new Size(96, 30), Margin = new Padding(6, 0, 0, 0), Padding = new Padding(6, 0, 6, 0) };
                    // Setting DialogResult ends the modal loop, so ShowDialog returns right after
                    // the pick is recorded.
                    b.Click += (s, e) => { picked = n; f.DialogResult = DialogResult.OK; };
                    made.Add(b);
                }
                // Buttons are added in reverse into the right-to-left flow, so buttons[0] ends up
                // leftmost and the order on screen matches the array.
                for (int i = made.Count - 1; i >= 0; i--) row.Controls.Add(made[i]);  // 오른쪽부터
                root.Controls.Add(row, 0, r);
                f.Controls.Add(root);
                // The first button is the Enter default and gets focus on Shown. With no buttons,
                // only closing the window ends the dialog, which then returns -1.
                if (made.Count > 0) f.AcceptButton = made[0];
                f.Shown += (s, e) => { if (made.Count > 0) made[0].Focus(); };
                Theme.Attach(f);
                f.ShowDialog(owner);
                return picked;
            }
        }

        /// <summary>
        /// The index from Choice is ignored, since there is only one button.
        /// </summary>
        public static void Info(IWin32Window owner, string text)
        {
            // 어두운 테마에서는 자체 상자를 쓴다
            if (Theme.Dark) { Choice(owner, "ZalvaVex", text, null, null, "확인"); return; }
            MessageBox.Show(owner, text, "ZalvaVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool Confirm(IWin32Window owner, string text)
        {
            if (!Theme.Dark)
                return MessageBox.Show(owner, text, "ZalvaVex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
            // True only for index 0 ("확인"). Pressing 취소 or closing the box gives false.
            return Choice(owner, "ZalvaVex", text, null, null, "확인", "취소") == 0;
        }

        // 도구 버튼
        public static RoundButton ToolButton(string text, int w)
        {
            return new RoundButton { Text = text, Size = new Size(w, 32), Margin = new Padding(0, 0, 6, 0), Look = ButtonLook.Tool };
        }


        public static void OpenFolder(string dir)
        {
            try { Process.Start("explorer.exe", "\"" + dir + "\""); }
            catch { }
        }

        // 바이트 수를 B·KB·MB·GB로 보인다.
        public static string SizeText(long n)
        {
            // Examples: 1023 gives "1023B"; 1536 gives "1KB" (integer division truncates); 5767168
            // gives "5.5MB"; GB shows up to two decimals. Decimals follow the current culture's
            // separator.
            if (n < 0) return "-";
            if (n < 1024) return n + "B";
            if (n < 1048576) return (n / 1024) + "KB";
            if (n < 1073741824L) return string.Format("{0:0.#}MB", n / 1048576.0);
            return string.Format("{0:0.##}GB", n / 1073741824.0);
        }

        /// <summary>
        /// UseShellExecute is set explicitly so the shell hands the URL to its default handler.
        /// </summary>
        public static void OpenUrl(string url)
        {
            // 기본 프로그램(브라우저)으로 연다
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        public static void OpenFolders(IEnumerable<string> dirs)
        {
            int n = 0;
            foreach (string d in dirs)
            {
                // Opens at most 10 folders. The 11th item makes n reach 11 and ends the loop, and
                // the rest are skipped.
                if (++n > 10) break;
                try { Process.Start("explorer.exe", "\"" + d + "\""); }
                catch { }
            }
        }

        // 새 버전 알림 상자
        public static void ShowNewVersion(IWin32Window owner, string version)
        {
            float k = 1f;
            // A test scale can be set through IZ_TEST_SCALE. A value that does not parse leaves k
            // at 0, which the range check below resets to 1.
            float.TryParse(Environment.GetEnvironmentVariable("IZ_TEST_SCALE") ?? "1",
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out k);
            // Only 1 to 3 is accepted. Example: 1.5 makes every S and P value half again as large.
            if (k < 1f || k > 3f) k = 1f;
            Size S(int w, int h) => new Size((int)(w * k), (int)(h * k));
            Padding P(int l, int t, int r, int b) => new Padding((int)(l * k), (int)(t * k), (int)(r * k), (int)(b * k));
            // A new font is made only when scaling is active. Otherwise the shared Font is reused.
            Font vf = k == 1f ? Font : new Font(Font.FontFamily, Font.Size * k);
            using (Form f = new Form
            {
                Text = "ZalvaVex" + (k != 1f ? string.Format(" (시험 {0:0}%)", k * 100f) : ""), Font = vf,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = owner == null, AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Icon = AppInfo.AppIcon
            })
            {
                TableLayoutPanel root = new TableLayoutPanel
                {
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1,
                    Padding = P(18, 16, 18, 12),
                };
                Label lb = new Label { Text = "새 버전 V" + version + "이 있습니다.\n홈페이지에서 내려받을 수 있습니다. (지금 버전 " + AppInfo.VersionText + ")", AutoSize = true, MaximumSize = S(460, 0), Margin = P(0, 0, 0, 14) };
                FlowLayoutPanel row = new FlowLayoutPanel
                    { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
                Button later = new Button { Text = "나중에", AutoSize = true, MinimumSize = S(90, 30), DialogResult = DialogResult.Cancel, Margin = P(6, 0, 0, 0) };
                Button open = new Button { Text = "홈페이지 열기", AutoSize = true, MinimumSize = S(110, 30), DialogResult = DialogResult.OK, Margin = P(6, 0, 0, 0) };
                // Added first, so "나중에" sits at the far right with "홈페이지 열기" to its left.
                row.Controls.Add(later);
                row.Controls.Add(open);
                root.Controls.Add(lb, 0, 0);
                root.Controls.Add(row, 0, 1);
                f.Controls.Add(root);
                f.AcceptButton = open; f.CancelButton = later;
                Theme.Attach(f);
                // The homepage opens only on OK, from the open button or Enter. Esc, "나중에" and
                // closing do nothing.
                if (f.ShowDialog(owner) == DialogResult.OK) OpenUrl("https://homepage.example/apps/writer/");
            }
        }
    }

}
