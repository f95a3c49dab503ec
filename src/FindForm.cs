/*
 * Runs a modeless find-and-replace dialog against whichever editor `target()` returns at the
 * moment of each action. Enter, the buttons, F3 and Shift+F3 all lead to `FindNext`, which
 * searches from the current selection through `TextOps.Find` (wrapping at the ends) and selects
 * the hit. `Replace` rewrites only a selection that already equals the search text and then moves
 * on. `ReplaceAll` builds the whole new text first and writes it back in one `ReplaceRange` call.
 * A user close only hides the form, so the same instance and its typed text are reused.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>찾기·바꾸기(모드리스). target()은 지금 활성인 편집창을 돌려준다.</summary>
    class FindForm : Form
    {
        /// <summary>
        /// Called again on every action, so the dialog follows the active editor; a null result
        /// makes every action do nothing.
        /// </summary>
        readonly Func<PlainEditor> target;
        readonly TextBox txtFind, txtRepl;
        readonly CheckBox chkCase;
        readonly Label lbl;

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Saves the state of the focused control as the dialog loses activation, paired with
            // the restore in `OnActivated`.
            ImeKeep.Save(ImeKeep.Focused(this));
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // `BeginInvoke` posts the restore to run after activation handling finishes; the
            // handle check is needed because `BeginInvoke` requires a window handle.
            if (IsHandleCreated) { BeginInvoke(new Action(() => ImeKeep.Restore(ImeKeep.Focused(this)))); }
        }

        public FindForm(Func<PlainEditor> target)
        {
            this.target = target;
            Ui.AutoScale(this);

            Text = "찾기·바꾸기 - Lorvotia Writer";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;

            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Padding = new Padding(12) };
            txtFind = new TextBox { Width = 240, Margin = new Padding(0, 3, 8, 3) };
            txtRepl = new TextBox { Width = 240, Margin = new Padding(0, 3, 8, 3) };
            chkCase = new CheckBox { Text = "대소문자 구분", AutoSize = true };
            lbl = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 6, 0, 0) };

            // 닫는 버튼들이 아니다 — 같은 창에 둔 채 텍스트만 바꾼다.
            var b1 = B("다음 찾기", () => FindNext(true));
            var b2 = B("이전 찾기", () => FindNext(false));
            var b3 = B("바꾸기", Replace);
            var b4 = B("모두 바꾸기", ReplaceAll);

            t.Controls.Add(new Label { Text = "찾을 글", AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, 0, 0);
            t.Controls.Add(txtFind, 1, 0);
            t.Controls.Add(b1, 2, 0);
            t.Controls.Add(new Label { Text = "바꿀 글", AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, 0, 1);
            t.Controls.Add(txtRepl, 1, 1);
            t.Controls.Add(b2, 2, 1);
            t.Controls.Add(chkCase, 1, 2);
            t.Controls.Add(b3, 2, 2);
            t.Controls.Add(lbl, 1, 3);
            t.Controls.Add(b4, 2, 3);
            Controls.Add(t);
            // Enter in either text box runs a forward search.
            AcceptButton = b1;
            // Lets the form see Escape and F3 before the focused text box handles them.
            KeyPreview = true;
            Theme.Attach(this);
            KeyDown += (o, e) =>
            {
                // F3 searches forward and Shift+F3 searches backward, the same as the two buttons.
                if (e.KeyCode == Keys.Escape) { Hide(); }
                else if (e.KeyCode == Keys.F3) { FindNext(!e.Shift); }
            };
            // 닫기는 숨기기 — 같은 창을 다시 쓴다.
            FormClosing += (o, e) =>
            {
                // Only a user close is turned into a hide; other close reasons, such as owner or
                // application shutdown, still close the form.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };

            // Each button only runs its action on click and never closes the dialog.
            Button B(string s, Action a)
            {
                var b = new Button
                {
                    Text = s,
                    AutoSize = true,
                    MinimumSize = new Size(96, 26),
                    Margin = new Padding(0, 2, 4, 2)
                };
                b.Click += (o, e) => a();
                return b;
            }
        }

        /// <summary>여는 순간의 선택글을 찾을 칸에 넣는다(VS와 같은 버릇).</summary>
        public void Begin(string selected)
        {
            // A selection that spans lines is not copied, so the previous search text stays in the
            // box.
            if (!string.IsNullOrEmpty(selected) && !selected.Contains("\n")) { txtFind.Text = selected; }
            txtFind.Focus();
            txtFind.SelectAll();
        }

        public void FindNext(bool down)
        {
            var ed = target();
            if (ed == null) { return; }
            string text = ed.Text;
            // A forward search starts just past the selection, so a match that is already selected
            // is skipped. For example, with selection start 10 and length 3, the forward search
            // starts at 13 and the backward search starts at 10.
            int from = down ? ed.SelectionStart + ed.SelectionLength : ed.SelectionStart;
            int at = TextOps.Find(text, txtFind.Text, from, down, chkCase.Checked);
            // An empty search box also returns -1, so it shows the same not-found message.
            if (at < 0) { lbl.Text = "찾지 못했습니다."; return; }
            lbl.Text = "";
            // The selection length is the search text's length, which matches the hit because
            // ordinal comparison, with or without case, is character by character.
            ed.Select(at, txtFind.Text.Length);
            ed.ScrollToCaret();
        }

        void Replace()
        {
            var ed = target();
            if (ed == null || ed.ReadOnly) { return; }
            var cmp = chkCase.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The first press only finds a match, because the selection must equal the search text
            // (under the case option) before it is replaced.
            if (ed.SelectionLength > 0 && string.Equals(ed.SelectedText, txtFind.Text, cmp))
            {
                ed.ReplaceRange(ed.SelectionStart, ed.SelectionLength, txtRepl.Text, false);
            }
            // After a replacement, or when nothing matched, moves on to the next occurrence.
            FindNext(true);
        }

        void ReplaceAll()
        {
            var ed = target();
            // Skips read-only editors and an empty search text.
            if (ed == null || ed.ReadOnly || txtFind.Text.Length == 0) { return; }
            string before = ed.Text, after = TextOps.ReplaceAll(before, txtFind.Text, txtRepl.Text, chkCase.Checked, out int n);
            // The editor text is rewritten only when at least one match was replaced.
            if (n > 0) { ed.ReplaceRange(0, before.Length, after, false); }
            lbl.Text = n > 0 ? $"{n}곳을 바꿨습니다. (Ctrl+Z로 되돌리기)" : "찾지 못했습니다.";
        }
    }
}
