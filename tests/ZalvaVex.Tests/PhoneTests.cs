/*
 * Checks that PhoneView, a wrapped preview of the text, maps between what is on screen and source
 * line and column. ScrollToSource and TopSource must agree, a tap must raise SourceClicked with a
 * source position, and Follow must scroll only when the line is out of view. In page mode, Turn
 * moves by whole pages. Scrolling from code must not raise UserScrolled, while each Turn raises it
 * once.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalvaVex.Tests
{
    public class PhoneTests
    {
        /// <summary>Clicks through the view's own mouse handling.</summary>
        class ClickView : PhoneView
        {
            public void Tap(int x, int y)
            {
                // Down followed by Up at the same point makes a tap, not a drag.
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            }
        }

        /// <summary>
        /// Forty long paragraphs, each long enough to wrap onto several screen lines.
        /// </summary>
        static readonly string Text = "3화 우산\n\n" + string.Join("\n\n", Enumerable.Range(0, 40).Select(i => " 문단 " + i + " 정원 문 앞에서 도윤은 한참을 서 있었다. 문고리에는 녹이 슬어 있었다."));

        static ClickView Make(out Form f)
        {
            var v = new ClickView();
            f = TestUi.Host(v, 400, 600);
            v.SetLook(360, 16, "NanumGothic");
            v.Content = Text;
            return v;
        }

        [Fact]
        public void PositionsGoInAndOutAsSourceLinesAndColumns()
        {
            var v = Make(out Form f);
            try
            {
                int line, col;
                v.ScrollToSource(20, 0);
                v.TopSource(out line, out col);
                Assert.Equal((20, 0), (line, col));
                // 접힌 줄의 둘째 조각도 제자리로
                v.ScrollToSource(20, 30);
                v.TopSource(out line, out col);
                Assert.Equal(20, line);
                // The top of a wrapped piece starts after column 0 and no later than the column
                // that was asked for.
                Assert.InRange(col, 1, 30);

                int hitLine = -1, hitCol = -1, scrolled = 0;
                v.SourceClicked += (l, c) => { hitLine = l; hitCol = c; };
                v.UserScrolled += (s, e) => scrolled++;
                v.ScrollToSource(10, 0);
                v.Tap(v.Width / 2, 18);
                Assert.Equal(10, hitLine);
                Assert.InRange(hitCol, 3, TextOps.Lines(Text)[10].Length - 1);
                Assert.Equal(0, scrolled);

                v.Follow(80);
                v.TopSource(out line, out col);
                Assert.InRange(line, 60, 80);
                v.Follow(79);
                v.TopSource(out int again, out col);
                Assert.Equal(line, again);   // 이미 보이면 움직이지 않는다
            }
            finally { f.Dispose(); }
        }

        [Fact]
        public void PageModeTurnsWholePages()
        {
            var v = Make(out Form f);
            try
            {
                // Page mode is switched on before the first scroll, so the view starts on a page
                // boundary.
                v.Paged = true;
                v.ScrollToSource(0, 0);
                int scrolled = 0;
                v.UserScrolled += (s, e) => scrolled++;
                var tops = new System.Collections.Generic.List<int>();
                for (int i = 0; i < 4; i++)
                {
                    v.TopSource(out int line, out int col);
                    tops.Add(line);
                    v.Turn(1);
                }
                // 쪽마다 앞으로 가고, 한 쪽은 여러 줄이다
                Assert.True(tops.Zip(tops.Skip(1), (a, b) => b - a).All(d => d >= 4), string.Join(",", tops));
                v.Turn(-3);
                v.TopSource(out int back, out int c2);
                // Four turns forward end on page 4. Turning back three pages lands on the page
                // that was second, tops[1].
                Assert.Equal(tops[1], back);
                // Four forward turns plus one backward turn make 5 events: one per Turn call,
                // however many pages it moves.
                Assert.Equal(5, scrolled);
            }
            finally { f.Dispose(); }
        }
    }
}
