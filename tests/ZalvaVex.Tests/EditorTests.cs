/*
 * Drives PlainEditor inside a real hosted form. It checks DocBinding's revision handling, the
 * grouping of replace and undo, indentation on Enter, theme colours, ParaGutter's paragraph
 * starts, and scrolling with line marks. Throughout, SetText counts as loading and must not count
 * as a user edit. ReplaceRange and key presses do count, and raise UserChanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalvaVex.Tests
{
    public class EditorTests
    {
        /// <summary>Presses a key through the editor's own key handling.</summary>
        class KeyEditor : PlainEditor
        {
            /// <summary>
            /// Calling the protected OnKeyDown directly runs the editor's key handling without a
            /// message loop or keyboard focus.
            /// </summary>
            public void Press(Keys k) { OnKeyDown(new KeyEventArgs(k)); }
        }

        static string LongText(int n) => "제목\n\n" + string.Join("\n\n", Enumerable.Range(0, n).Select(i => " 문단 " + i + " 비가 그친 아침이었다."));

        [Fact]
        public void DocBindingOpensSavesAndRollsBackRevsOnUserEdits()
        {
            string dir = TestUi.TempDir();
            var ed = new PlainEditor();
            Form f = TestUi.Host(ed, 500, 300);
            try
            {
                Work w = Work.Create(dir, "시험", 5500);
                Doc d = w.AddDoc(w.Manuscript, "1화\n\n 처음 글.", -1, true);
                // Sealing rev 1 means the next user edit has to open rev 2 instead of changing rev
                // 1.
                d.Seal();
                var b = new DocBinding(ed);
                b.Open(d);
                // SetText is a load, so the document stays clean and stays on rev 1.
                ed.SetText("1화\n\n 다른 글.", 0);
                Assert.False(b.Dirty);
                Assert.Equal(1, d.Rev);
                // The first real edit on the sealed document opens rev 2 and marks the binding
                // dirty.
                ed.ReplaceRange(ed.TextLength, 0, " 더.", false);
                Assert.True(b.Dirty);
                Assert.Equal(2, d.Rev);
                b.Flush();
                Assert.Equal("1화\n\n 다른 글. 더.", d.ReadRev(2));
                // The file on disk, read back through Doc.FromFile, must match the document's
                // text.
                Assert.Equal(d.Text, Doc.FromFile(File.ReadAllText(d.FullPath)));

                b.Open(d);   // 닫으며 봉인하고 다시 연다
                // This edit opens rev 3. Undoing it and then flushing rolls rev 3 back: the
                // document returns to rev 2, stays sealed, and the rev 3 file is gone.
                ed.ReplaceRange(0, 0, "X", false);
                Assert.Equal(3, d.Rev);
                ed.Undo();
                b.Flush();
                Assert.Equal(2, d.Rev);
                Assert.True(d.Sealed);
                Assert.False(File.Exists(d.RevPath(3)));
            }
            finally { f.Dispose(); Directory.Delete(dir, true); }
        }

        [Fact]
        public void ReplaceUndoesInOneStepAndEnterIndentsOnlyWhenAsked()
        {
            var ed = new KeyEditor();
            Form f = TestUi.Host(ed, 500, 300);
            try
            {
                int changes = 0;
                ed.UserChanged += (s, e) => changes++;
                ed.SetText("제목\n\n 첫 줄\n 둘째 줄", 0);
                Assert.Equal(0, changes);
                string before = ed.Text;
                // "제목\n\n" is 4 characters, so the replacement starts at the first body line.
                // Passing true leaves the inserted text selected.
                ed.ReplaceRange(4, 10, "바뀐 글\n 여러 줄", true);
                Assert.Equal("바뀐 글\n 여러 줄", ed.SelectedText);
                ed.Undo();
                Assert.Equal(before, ed.Text);
                ed.Redo();
                Assert.Contains("여러 줄", ed.Text);
                // Replace, undo and redo each raise UserChanged exactly once, for 3 in all, so a
                // replace is one undo step.
                Assert.Equal(3, changes);

                ed.SetText("제목\n\n 첫 줄", 10);
                ed.AutoIndent = true;
                ed.Press(Keys.Enter);
                // AutoIndent copies the leading space of the current line onto the new one.
                Assert.Equal("제목\n\n 첫 줄\n ", ed.Text);
                ed.Press(Keys.Enter | Keys.Shift);
                // Shift+Enter inserts a bare line break even when AutoIndent is on.
                Assert.Equal("제목\n\n 첫 줄\n \n", ed.Text);
                ed.AutoIndent = false;
                ed.Press(Keys.Enter);
                Assert.Equal("제목\n\n 첫 줄\n \n\n", ed.Text);
                // The lines are now "제목", "", " 첫 줄", " ", "" and "", so the caret sits on the
                // last one, index 5.
                Assert.Equal(5, ed.CaretLine);
            }
            finally { f.Dispose(); }
        }

        [Fact]
        public void OpeningADocKeepsTheRawColourUntilNormalHandsTheEditorBack()
        {
            string dir = TestUi.TempDir();
            var ed = new PlainEditor();
            Form f = TestUi.Host(ed, 500, 300);
            try
            {
                Work w = Work.Create(dir, "시험", 5500);
                Color back = Color.FromArgb(30, 32, 36);
                Theme.Raw(ed, back, Color.Gainsboro);   // 집중 모드의 색
                new DocBinding(ed).Open(w.AddDoc(w.Manuscript, "1화\n\n"));   // 그 안에서 Ctrl+N
                // Opening a document must not reset the colours that Theme.Raw set. Only
                // Theme.Normal gives the editor back its usual colours.
                Assert.Equal(back.ToArgb(), ed.BackColor.ToArgb());
                Theme.Normal(ed, Color.White, SystemColors.WindowText);
                // The expected colour goes through Theme.C, because Normal applies that mapping to
                // white.
                Assert.Equal(Theme.C(Color.White).ToArgb(), ed.BackColor.ToArgb());
            }
            finally { f.Dispose(); Directory.Delete(dir, true); }
        }

        [Fact]
        public void ParagraphStartsFollowBlankLinesNotLineBreaks()
        {
            // 제목 바로 다음 줄도 단락, 빈 줄 없이 이어진 줄은 한 단락, 끝의 빈 줄은 단락이 아니다
            Assert.Equal(new[] { 3, 11 }, ParaGutter.ParagraphStarts("제목\n 하나\n 둘\n\n\t셋\n\n"));
            Assert.Empty(ParaGutter.ParagraphStarts("제목만"));
            Assert.Empty(ParaGutter.ParagraphStarts(""));
        }

        [Fact]
        public void ScrollPosMovesTheViewAndMarksLeaveTextAndViewAlone()
        {
            // An explicit 12-point font gives the editor a line pitch of known, non-trivial size.
            var ed = new PlainEditor { Font = new Font(FontFamily.GenericSansSerif, 12f) };
            Form f = TestUi.Host(ed, 500, 300);
            try
            {
                int changes = 0;
                ed.UserChanged += (s, e) => changes++;
                string t = LongText(200);
                ed.SetText(t, 0);
                // Pumping messages lets layout settle before the line pitch is measured.
                TestUi.Pump();
                int pitch = ed.LinePitch();
                Assert.True(pitch > 4, "pitch " + pitch);
                ed.ScrollPos = new Point(0, pitch * 100);
                Point at = ed.ScrollPos;
                // ScrollPos is in pixels, and the view may land within one line of the requested
                // height.
                Assert.InRange(at.Y, pitch * 99, pitch * 101);
                // 맨 위 줄이 그 높이의 줄이다
                int top = TextOps.LineOf(t, ed.GetCharIndexFromPosition(new Point(2, 2)));
                Assert.InRange(top, 99, 101);

                // MarkLines takes one flag per line, and null clears the marks. Neither call may
                // change the text, move the view or raise UserChanged.
                var marks = new bool[TextOps.Lines(t).Length];
                marks[100] = marks[102] = true;
                ed.MarkLines(marks, Color.MistyRose);
                ed.MarkLines(null, Color.Empty);
                Assert.Equal(t, ed.Text);
                Assert.Equal(at, ed.ScrollPos);
                Assert.Equal(0, changes);
                ed.ScrollPos = new Point(0, 0);
                Assert.Equal(0, ed.ScrollPos.Y);
            }
            finally { f.Dispose(); }
        }
    }
}
