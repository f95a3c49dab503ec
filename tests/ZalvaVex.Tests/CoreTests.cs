using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZalvaVex.Tests
{
    public class CoreTests
    {
        [Fact]
        public void MiniJsonKeepsEveryCharacterOnOneLineAndWholeNumbersWhole()
        {
            string tricky = "따옴표 \" 역슬래시 \\ 줄\r\n탭\t제어\u0001끝";
            var o = new Dictionary<string, object> { ["s"] = tricky, ["n"] = 2, ["big"] = 5000000000L, ["x"] = 1.5, ["list"] = new List<object> { true, null } };
            string line = MiniJson.WriteLine(o);
            Assert.DoesNotContain("\n", line);
            Assert.DoesNotContain("\u0001", line);
            var back = (Dictionary<string, object>)MiniJson.Parse(line);
            Assert.Equal(tricky, back["s"]);
            Assert.IsType<int>(back["n"]);
            Assert.IsType<long>(back["big"]);
            Assert.Equal(1.5, back["x"]);
            Assert.Contains("\"n\": 2", MiniJson.Write(MiniJson.Parse(MiniJson.Write(o))));
            Assert.Equal("\u00e9\ud83d\ude00", MiniJson.Parse("\"\\u00e9\\ud83d\\ude00\""));
        }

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
            string dir = Path.Combine(Path.GetTempPath(), "zv_free_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Assert.Equal(Path.Combine(dir, "3화.txt"), Recycle.FreeName(dir, "3화", ".txt"));
                File.WriteAllText(Path.Combine(dir, "3화.txt"), "");
                Directory.CreateDirectory(Path.Combine(dir, "3화 (2).txt"));
                Assert.Equal(Path.Combine(dir, "3화 (3).txt"), Recycle.FreeName(dir, "3화", ".txt"));
                Directory.CreateDirectory(Path.Combine(dir, "3화_이전버전"));
                Assert.Equal(Path.Combine(dir, "3화_이전버전 (2)"), Recycle.FreeName(dir, "3화_이전버전", ""));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void LineDiffMatchesAroundSeveralChanges()
        {
            string[] a = { "t", "", "a", "b", "c", "d", "e" };
            string[] b = { "새", "t", "", "a", "c", "d2", "e", "f" };
            var (oldOnly, newOnly) = LineDiff.Mark(a, b);
            Assert.Equal(new[] { false, false, false, true, false, true, false }, oldOnly);
            Assert.Equal(new[] { true, false, false, false, false, true, false, true }, newOnly);
            // 맨 앞에 넣은 줄은 짝이 없으니 0, 끝에 붙인 줄은 마지막 짝(e = 6)을 따른다
            Assert.Equal(new[] { 0, 0, 1, 2, 4, 4, 6, 6 }, LineDiff.Align(a, b));
            var (allOld, allNew) = LineDiff.Mark(new[] { "x", "y" }, new string[0]);
            Assert.Equal(new[] { true, true }, allOld);
            Assert.Empty(allNew);
        }
    }
}
