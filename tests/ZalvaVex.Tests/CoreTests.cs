/*
 * Checks the core helpers through their public calls. MiniJson must round-trip awkward text, keep
 * whole numbers whole, and reject malformed input. Recycle.FreeName must pick a path that is not
 * already taken. The --take entry point must leave locked documents as they are, and LineDiff must
 * mark and align changed lines. The tests that touch the file system each work in their own
 * temporary folder and delete it in finally, so a failed assertion leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalvaVex.Tests
{
    public class CoreTests
    {
        [Fact]
        public void MiniJsonKeepsEveryCharacterOnOneLineAndWholeNumbersWhole()
        {
            // The text mixes a quote, a backslash, CR LF, a tab and control character U+0001, so
            // the writer has to escape every one of them to keep the output on a single line.
            string tricky = "따옴표 \" 역슬래시 \\ 줄\r\n탭\t제어\u0001끝";
            // The values 2 and 5000000000 fall on either side of the int range, so parsing is
            // expected to give back an int for the first and a long for the second, never a
            // double.
            var o = new Dictionary<string, object> { ["s"] = tricky, ["n"] = 2, ["big"] = 5000000000L, ["x"] = 1.5, ["list"] = new List<object> { true, null } };
            string line = MiniJson.WriteLine(o);
            Assert.DoesNotContain("\n", line);
            Assert.DoesNotContain("\u0001", line);
            var back = (Dictionary<string, object>)MiniJson.Parse(line);
            Assert.Equal(tricky, back["s"]);
            Assert.IsType<int>(back["n"]);
            Assert.IsType<long>(back["big"]);
            Assert.Equal(1.5, back["x"]);
            // This goes through Write, then Parse, then Write again, and must still print the
            // integer as "2" rather than as a fraction.
            Assert.Contains("\"n\": 2", MiniJson.Write(MiniJson.Parse(MiniJson.Write(o))));
            Assert.Equal("\u00e9\ud83d\ude00", MiniJson.Parse("\"\\u00e9\\ud83d\\ude00\""));
        }

        /// <summary>
        /// Each case is a different way to be malformed: an unclosed object, a trailing comma, a
        /// missing colon, an unquoted key, an unclosed string, a cut-off literal, an extra value, a
        /// lone minus, an unknown escape and empty text. Every one must throw FormatException.
        /// </summary>
        [Theory]
        [InlineData("{")]
        [InlineData("[1,]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{a:1}")]
        [InlineData("\"open")]
        [InlineData("tru")]
        [InlineData("1 2")]
        [InlineData("-")]
        [InlineData("\"bad \\q\"")]
        [InlineData("")]
        public void MiniJsonRefusesMalformedText(string text)
        {
            Assert.Throws<FormatException>(() => MiniJson.Parse(text));
        }

        [Fact]
        public void RecycleFreeNameSkipsTakenFilesAndFolders()
        {
            // A Guid suffix gives each run its own fresh folder.
            string dir = Path.Combine(Path.GetTempPath(), "zv_free_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // When nothing is there yet, the result is just the stem plus the extension.
                Assert.Equal(Path.Combine(dir, "3화.txt"), Recycle.FreeName(dir, "3화", ".txt"));
                File.WriteAllText(Path.Combine(dir, "3화.txt"), "");
                // A folder with the candidate's name counts as taken too. With "3화.txt" taken by a
                // file and "3화 (2).txt" taken by a folder, the counter moves on to " (3)", which
                // goes before the extension.
                Directory.CreateDirectory(Path.Combine(dir, "3화 (2).txt"));
                Assert.Equal(Path.Combine(dir, "3화 (3).txt"), Recycle.FreeName(dir, "3화", ".txt"));
                Directory.CreateDirectory(Path.Combine(dir, "3화_이전버전"));
                // With an empty extension, the " (2)" suffix goes at the very end of the name.
                Assert.Equal(Path.Combine(dir, "3화_이전버전 (2)"), Recycle.FreeName(dir, "3화_이전버전", ""));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TakeLeavesDocsThatCannotBeReadAsTheyAre()
        {
            string dir = TestUi.TempDir();
            try
            {
                Work w = Work.Create(dir, "시험", 5500);
                // Passing true gives this document a revision. The next document is added without
                // one.
                Doc withRev = w.AddDoc(w.Manuscript, "1화\n\n 본문", -1, true);
                Doc noRev = w.AddDoc(w.Manuscript, "2화\n\n 판 없는 글");
                // Saving work.json first lets the later timestamp change make noRev look newer
                // than the saved work.
                w.SaveJson();
                // 판 없는 글은 work.json보다 늦게 바뀐 것으로 보인다
                File.SetLastWriteTimeUtc(noRev.FullPath, DateTime.UtcNow.AddMinutes(1));
                // added is a file that appears in the manuscript folder from outside the program,
                // written with CRLF line endings.
                string added = Path.Combine(dir, "원고", "3화.txt"), log = Path.Combine(dir, "take.log");
                File.WriteAllText(added, "3화\r\n\r\n 바깥에서 쓴 글");
                // 다른 프로그램이 세 글을 잠가 둔 동안 받기
                using (new FileStream(withRev.FullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                using (new FileStream(noRev.FullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                using (new FileStream(added, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--take", dir, "log=" + log } });
                // The work is reloaded after --take ran while the files were locked. The take log
                // serves as the failure message.
                Work back = Work.Load(dir, true);
                Doc a = back.AllDocs().First(d => d.Id == withRev.Id), b = back.AllDocs().First(d => d.Id == noRev.Id);
                Assert.True(a.Text == "1화\n\n 본문" && a.Revs.Count == 1, File.ReadAllText(log));
                Assert.True(b.Text == "2화\n\n 판 없는 글" && b.Revs.Count == 0, File.ReadAllText(log));
                // The locked new file must not have been taken in as a third document.
                Assert.Equal(2, back.AllDocs().Count());
                Assert.Equal("3화\r\n\r\n 바깥에서 쓴 글", File.ReadAllText(added));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void LineDiffMatchesAroundSeveralChanges()
        {
            // The new side adds a line at the front, drops "b", changes "d" to "d2" and appends
            // "f".
            string[] a = { "t", "", "a", "b", "c", "d", "e" };
            string[] b = { "새", "t", "", "a", "c", "d2", "e", "f" };
            var (oldOnly, newOnly) = LineDiff.Mark(a, b);
            // True means the line has no partner on the other side. On the old side that is "b" at
            // index 3 and "d" at index 5.
            Assert.Equal(new[] { false, false, false, true, false, true, false }, oldOnly);
            Assert.Equal(new[] { true, false, false, false, false, true, false, true }, newOnly);
            // 맨 앞에 넣은 줄은 짝이 없으니 0, 끝에 붙인 줄은 마지막 짝(e = 6)을 따른다
            Assert.Equal(new[] { 0, 0, 1, 2, 4, 4, 6, 6 }, LineDiff.Align(a, b));
            // When the new side is empty, every old line is unmatched.
            var (allOld, allNew) = LineDiff.Mark(new[] { "x", "y" }, new string[0]);
            Assert.Equal(new[] { true, true }, allOld);
            Assert.Empty(allNew);
        }
    }
}
