/*
 * Runs the program's built-in self-test through its real entry point with --test and a log= path.
 * It expects exit code 0 and "ALL OK" in the UTF-8 log, and the log is shown as the failure
 * message.
 */
using System.IO;
using System.Text;
using Xunit;

namespace ZalvaVex.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestThroughEntryPointIsAllOk()
        {
            string log = Path.GetTempFileName();
            object rc = typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--test", "log=" + log } });
            string text = File.ReadAllText(log, Encoding.UTF8);
            File.Delete(log);
            Assert.True((int)rc == 0, text);
            Assert.Contains("ALL OK", text);
        }
    }
}
