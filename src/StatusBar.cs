/*
 * Draws a custom status bar from public fields that the owner sets. `OnPaint` lays out the counts,
 * the goal bar and the indent toggle left to right by advancing `x`, and lays out the episode and
 * save info right to left by moving `r`. Any leftover space between them shows a temporary `Flash`
 * message. The clickable goal and indent areas are recomputed during each paint and read by the
 * mouse handlers, so clicks before the first paint hit nothing. Only `Set` and `Flash` repaint the
 * bar; after changing other fields directly, the caller must invalidate it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>
    /// 직접 그리는 상태 표시줄:
    /// 글자 수(공백 포함/공백 제외, 첫 줄 제목은 빼고 셈) → 목표(이 회차 목표 또는 기본 5,500) 진행 막대와 % →
    /// 자동 들여쓰기 켬/끔 → 오른쪽에 회차와 저장 정보.
    /// "목표"와 "자동 들여쓰기"는 클릭하면 GoalClicked/IndentClicked를 낸다.
    /// </summary>
    internal class StatusBar : Control
    {
        public int With;        // 공백 포함
        public int Without;     // 공백 제외
        /// <summary>true=이 회차 목표, false=기본 목표</summary>
        public bool GoalIsOwn;
        /// <summary>
        /// Used until the first `Set` call supplies a goal.
        /// </summary>
        public int Goal = 5500; // 목표 글자 수
        public bool AutoIndent = true;   // 자동 들여쓰기
        public string SaveState = "";    // 저장 정보(오른쪽)
        public Color SaveColor = AppInfo.Ok;
        public string Rev = "";          // 회차
        /// <summary>
        /// When false, the counts, goal and indent items are not drawn and their click areas are
        /// cleared.
        /// </summary>
        public bool ShowCounts = true;   // 글자 수·목표·자동 들여쓰기 표시

        public event EventHandler GoalClicked;
        public event EventHandler IndentClicked;
        /// <summary>
        /// Polls every 500 ms, so a flash message disappears up to half a second after its
        /// deadline.
        /// </summary>
        private readonly Timer flashTimer = new Timer { Interval = 500 };
        private readonly ToolTip tip = new ToolTip();

        private string flash;
        private DateTime flashUntil;
        /// <summary>
        /// Written only by `OnPaint`; they stay empty until the first paint.
        /// </summary>
        private Rectangle goalRect, indentRect;   // 클릭 가능한 영역

        public StatusBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = AppInfo.Panel;
            tip.SetToolTip(this, "[목표]를 누르면 이 회차 목표 글자 수, [자동 들여쓰기]를 누르면 켬/끔");
            // Clears the expired message, stops polling and repaints.
            flashTimer.Tick += (s, e) => { if (flash != null && DateTime.Now > flashUntil) { flash = null; flashTimer.Stop(); Invalidate(); } };
        }
        /// <summary>
        /// A new call replaces any current message and restarts its deadline.
        /// </summary>
        public void Flash(string text, int sec = 6) { flash = text; flashUntil = DateTime.Now.AddSeconds(sec); flashTimer.Start(); Invalidate(); }

        public void Set(int with, int without, int goal, bool own)
        {
            // Skips the repaint when nothing changed.
            if (With == with && Without == without && Goal == goal && GoalIsOwn == own) { return; }
            With = with; Without = without; Goal = goal; GoalIsOwn = own;
            Invalidate();
        }

        // ── 클릭(목표/자동 들여쓰기) ─────────────────
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool over = goalRect.Contains(e.Location) || indentRect.Contains(e.Location);
            Cursor = over ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The goal area is checked before the indent area; at most one event is raised per
            // click.
            if (goalRect.Contains(e.Location)) { GoalClicked?.Invoke(this, EventArgs.Empty); }
            else if (indentRect.Contains(e.Location)) { IndentClicked?.Invoke(this, EventArgs.Empty); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            float k = Ui.K(this);
            // Thin top border that separates the bar from the content above it.
            using (var line = new Pen(Theme.C(AppInfo.Line))) { g.DrawLine(line, 0, 0, Width, 0); }
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            int x = (int)(14 * k), h = Height;
            Color dark = Theme.C(Color.FromArgb(50, 54, 62));

            if (ShowCounts)
            {
                Measure("공백 포함 ", Ui.Font, dark);
                Measure(TextOps.N(With) + "자", Ui.Bold, dark, gap: 12);
                Measure("공백 제외 ", Ui.Font, dark);
                Measure(TextOps.N(Without) + "자", Ui.Bold, dark, gap: 8);
                Measure("(첫 줄 제목은 빼고 셈)", Ui.Small, Theme.C(AppInfo.Dim));

                Sep();
                // 목표 + 진행도 막대 + %
                int gs = x;
                Measure("목표 " + TextOps.N(Goal) + "자" + (GoalIsOwn ? " (이 회차)" : ""), Ui.Font, dark, gap: 10);
                // The bar's height never drops below 4 pixels.
                int barW = (int)(140 * k), barH = Math.Max(4, (int)(7 * k));
                var bar = new Rectangle(x, (h - barH) / 2, barW, barH);
                using (var bg = new SolidBrush(Theme.C(Color.FromArgb(226, 228, 232)))) { g.FillRectangle(bg, bar); }
                // A goal of 0 gives a rate of 0 instead of dividing by zero. For example, 2,750 of
                // 5,500 gives 0.5, which fills 70 of 140 unscaled pixels and shows "50%". At
                // 6,000, the rate is about 1.09, so the bar is full in the success color and shows
                // "109%".
                double rate = Goal > 0 ? (double)With / Goal : 0;
                using (var fg = new SolidBrush(rate >= 1 ? Theme.C(AppInfo.Ok) : Theme.C(AppInfo.Accent)))
                { g.FillRectangle(fg, new Rectangle(bar.X, bar.Y, (int)(barW * Math.Min(1, rate)), barH)); }
                x += barW + (int)(10 * k);
                Measure(((int)Math.Round(rate * 100)) + "%", Ui.Font, dark);
                // Covers the label, bar and percentage at full height as one click target.
                goalRect = new Rectangle(gs, 0, x - gs, h);

                Sep();
                // 자동 들여쓰기(클릭 가능)
                int ia = x;
                Measure("자동 들여쓰기 " + (AutoIndent ? "켬" : "끔"), Ui.Font, AutoIndent ? dark : Theme.C(AppInfo.Dim));
                indentRect = new Rectangle(ia, 0, x - ia, h);
            }
            else
            {
                // Hidden items must not stay clickable from an earlier paint.
                goalRect = indentRect = Rectangle.Empty;
            }

            // 오른쪽: 회차 + 저장 정보
            int r = Width - (int)(14 * k);
            // `Right` draws nothing and leaves `r` unmoved for empty text.
            Right(Rev, Ui.Font, dark);
            if (!string.IsNullOrEmpty(SaveState))
            {
                Right(SaveState, Ui.Font, Theme.C(SaveColor), gap: 6);
                // 저장 상태 점
                int dot = (int)(8 * k);
                using (var b = new SolidBrush(Theme.C(SaveColor)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The dot sits in the 6-unit gap left of the save text, and `r` then moves
                    // past it.
                    g.FillEllipse(b, r - dot + 2, (h - dot) / 2, dot, dot);
                    g.SmoothingMode = SmoothingMode.None;
                }
                r -= dot + (int)(14 * k);
            }

            // 일시 메시지 — 남은 자리가 있으면 표시
            if (flash != null && r > x + 40 * k)
            {
                // The message fills the space between the two sides minus a 20-unit margin,
                // right-aligned and ellipsized; the check above keeps at least 20 units for it.
                int fw = r - x - (int)(20 * k);
                TextRenderer.DrawText(g, flash, Ui.Font, new Rectangle(r - fw, 0, fw, h),
                    Theme.C(AppInfo.AccentDark), flags | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
            }

            // 왼쪽부터 그리고 그만큼 x를 옮긴다.
            void Measure(string s, Font f, Color c, int gap = 0)
            {
                // The wide bound keeps measurement from wrapping, matching the single-line
                // drawing.
                var sz = TextRenderer.MeasureText(g, s, f, new Size(9999, h), flags);
                // Two pixels of slack keep the glyphs from being clipped at the measured edge.
                TextRenderer.DrawText(g, s, f, new Rectangle(x, 0, sz.Width + 2, h), c, flags);
                x += sz.Width + (int)(gap * k);
            }
            void Sep()
            {
                // The divider has 8 units of space before it and 10 after, drawn over the middle
                // half of the height.
                x += (int)(8 * k);
                using (var line = new Pen(Theme.C(AppInfo.Line))) { g.DrawLine(line, x, h / 4, x, h * 3 / 4); }
                x += (int)(10 * k);
            }
            // 오른쪽부터 그리고 그만큼 r을 옮긴다.
            void Right(string s, Font f, Color c, int gap = 14)
            {
                if (string.IsNullOrEmpty(s)) { return; }
                var sz = TextRenderer.MeasureText(g, s, f, new Size(9999, h), flags);
                r -= sz.Width;
                TextRenderer.DrawText(g, s, f, new Rectangle(r, 0, sz.Width + 2, h), c, flags);
                r -= (int)(gap * k);
            }
        }
    }
}
