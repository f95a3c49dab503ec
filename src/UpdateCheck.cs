/*
 * Fetches the update URL on a worker thread, extracts a "version" field and compares it with
 * AppInfo.Version. Each task yields the newer version string, or null when the version is not
 * newer or the check fails. NewerVersionAsync checks on every call. DailyAsync skips the check
 * when a stamp file in AppInfo.DataDir already holds today's date, and setting IZ_UPDATE_URL
 * bypasses the stamp entirely.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalvaVex
{
    internal static class UpdateCheck
    {
        public static Task<string> NewerVersionAsync()
        {
            return Task.Run(() => { bool ok; return Check(out ok); });
        }

        // 하루 한 번만 확인한다. 확인한 날짜를 파일에 남긴다.
        public static Task<string> DailyAsync()
        {
            return Task.Run(() =>
            {
                // In test mode the stamp is neither read nor written, so every call checks.
                bool test = Environment.GetEnvironmentVariable("IZ_UPDATE_URL") != null;
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string stamp = Path.Combine(AppInfo.DataDir, "update_check.txt");
                try
                {
                    if (!test && File.Exists(stamp) && File.ReadAllText(stamp).Trim() == today) return null;
                }
                catch { }
                string v = Check(out bool ok);
                // The stamp is written only when a version was actually read, so a network failure
                // leads to another try on the next call.
                if (ok && !test) { try { File.WriteAllText(stamp, today); } catch { } }
                return v;
            });
        }

        // 새 버전이 있으면 그 버전 문자열, 아니면 null. 버전을 읽었으면 ok=true
        private static string Check(out bool ok)
        {
            ok = false;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string u = AppInfo.UpdateUrl;
                // 캐시된 옛 응답을 피하려 요청마다 다른 주소를 만든다.
                if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    u = u + "?t=" + DateTime.UtcNow.Ticks;
                WebRequest wr = WebRequest.Create(u);
                // Four seconds for both the connection and each read, so a slow server cannot hold
                // the task for long.
                wr.Timeout = 4000;
                if (wr is HttpWebRequest hr) { hr.ReadWriteTimeout = 4000; hr.UserAgent = AppInfo.Name + "/" + AppInfo.Version; }
                using (WebResponse resp = wr.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    // Example: {"version": "1.2.10"} yields "1.2.10". Version compares part by
                    // part as numbers, so 1.2.10 counts as newer than 1.2.9.
                    Match m = Regex.Match(sr.ReadToEnd(), "\"version\"\\s*:\\s*\"([0-9.]+)\"");
                    if (!m.Success) return null;
                    ok = true;
                    return new Version(m.Groups[1].Value) > new Version(AppInfo.Version)
                        ? m.Groups[1].Value : null;
                }
            }
            catch { return null; }
        }
    }

}
