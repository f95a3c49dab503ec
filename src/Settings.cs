/*
 * Holds the editor's user preferences and reads and writes them as key=value lines in settings.ini
 * under AppInfo.DataDir. Load starts from a default instance and fills a case-insensitive
 * dictionary from the file. It then copies over only those values that parse and fall inside
 * allowed ranges or value sets, so a missing or malformed key keeps its default. Save writes every
 * field back under the same keys, with floats in invariant culture. Both methods swallow any
 * exception. AddRecent keeps the recent-folder list capped at eight, and Clone returns a copy with
 * its own list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalvaVex
{
    /// <summary>설정 — settings.ini</summary>
    class Settings
    {
        public string FontName = "맑은 고딕";
        public float FontSize = 12f;
        public float LineSpacing = 1.5f;
        public bool AutoIndent = true;
        public int TreeSplit;
        /// <summary>
        /// Stay zero unless a "win" entry with at least five comma-separated parts is loaded.
        /// </summary>
        public int WinW, WinH;
        public bool WinMax;
        public bool Setup;
        public bool TutorialDone;
        public bool ParaNum;
        public bool RightHidden;
        public string Root = "";           // 비면 AppInfo.DefaultRoot
        public string LastWork = "";
        public string LastDoc = "";
        public bool PhoneLight, FolderLight;
        public List<string> Recent = new List<string>();
        public Color FocusBack = Color.FromArgb(20, 24, 32);
        public Color FocusFore = Color.FromArgb(226, 228, 233);
        public int FocusWidth = 760;
        public float FocusFontSize = 14f;
        public int PhoneWidth = 360;
        public int PhoneFont = 16;
        public string RightTab = "phone";   // phone | material
        public string PhoneFullMode = "scroll";   // scroll | page
        public int LeftW = 300;
        public int RightW = 440;
        public int WinX = -1, WinY = -1;
        public string ThemeMode = "auto";   // auto | light | dark

        public string RootDir
        {
            // A blank or whitespace-only Root falls back to the default, so Save writing "root="
            // keeps the default in use on the next Load.
            get { return string.IsNullOrWhiteSpace(Root) ? AppInfo.DefaultRoot : Root; }
        }

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.ini"); } }

        /// <summary>
        /// Only R, G and B are written. ParseColor rebuilds the color with FromArgb(r, g, b), so a
        /// loaded color is always fully opaque.
        /// </summary>
        static string C(Color c) { return string.Format("{0},{1},{2}", c.R, c.G, c.B); }
        static bool ParseColor(string v, out Color c)
        {
            c = Color.Empty;
            var p = v.Split(',');
            byte r, g, b;
            // Needs exactly three parts, each a byte. "20,24,32" parses, while "20,24" or
            // "300,0,0" returns false and the caller keeps its default.
            if (p.Length != 3 || !byte.TryParse(p[0], out r) || !byte.TryParse(p[1], out g) || !byte.TryParse(p[2], out b))
                return false;
            c = Color.FromArgb(r, g, b);
            return true;
        }

        public static Settings Load()
        {
            var s = new Settings();
            // An exception partway through leaves the fields assigned so far in place, and that
            // partly filled instance is still returned.
            try
            {
                if (!File.Exists(FilePath)) return s;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // The line is split at the first '=' only, so values may contain '='. A line
                    // with no '=' or starting with '=' is skipped, and a repeated key keeps its
                    // last value.
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                var inv = CultureInfo.InvariantCulture;
                string v;
                if (d.TryGetValue("font", out v) && v.Length > 0) s.FontName = v;
                float fs;
                if (d.TryGetValue("size", out v) && float.TryParse(v, NumberStyles.Float, inv, out fs)
                    && fs >= 8 && fs <= 40) s.FontSize = fs;
                float sp;
                if (d.TryGetValue("spacing", out v) && float.TryParse(v, NumberStyles.Float, inv, out sp)
                    && sp >= 1 && sp <= 3) s.LineSpacing = sp;
                // Save always writes "defaults", so this reset applies only to files without that
                // key. After one save, a spacing of 1.8 chosen by the user survives.
                if (!d.ContainsKey("defaults") && Math.Abs(s.LineSpacing - 1.8f) < 0.001f)
                    s.LineSpacing = 1.5f;   // 구버전 180% 기본값만 새 기본값(150%)으로
                // Any value except exactly "0" turns auto-indent on. The flags below work the
                // other way and need exactly "1".
                if (d.TryGetValue("autoindent", out v)) s.AutoIndent = v != "0";
                // A missing "setup" key yields true, and a present key is true only for "1".
                s.Setup = !d.TryGetValue("setup", out v) || v == "1";
                if (d.TryGetValue("tutorial", out v)) s.TutorialDone = v == "1";
                if (d.TryGetValue("paranum", out v)) s.ParaNum = v == "1";
                if (d.TryGetValue("righthidden", out v)) s.RightHidden = v == "1";
                if (d.TryGetValue("phonelight", out v)) s.PhoneLight = v == "1";
                if (d.TryGetValue("folderlight", out v)) s.FolderLight = v == "1";
                if (d.TryGetValue("theme", out v)
                    && (v == "auto" || v == "light" || v == "dark")) s.ThemeMode = v;
                if (d.TryGetValue("root", out v)) s.Root = v;
                if (d.TryGetValue("lastwork", out v)) s.LastWork = v;
                if (d.TryGetValue("lastdoc", out v)) s.LastDoc = v;
                // Empty entries are dropped and case-insensitive duplicates keep their first
                // occurrence, up to eight. For example, "a|A||b" gives [a, b].
                if (d.TryGetValue("recent", out v))
                    s.Recent = v.Split('|').Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
                Color fc;
                if (d.TryGetValue("focusback", out v) && ParseColor(v, out fc)) s.FocusBack = fc;
                if (d.TryGetValue("focusfore", out v) && ParseColor(v, out fc)) s.FocusFore = fc;
                int fw;
                if (d.TryGetValue("focuswidth", out v) && int.TryParse(v, out fw) && fw >= 400 && fw <= 2000)
                    s.FocusWidth = fw;
                float ff;
                if (d.TryGetValue("focusfont", out v)
                    && float.TryParse(v, NumberStyles.Float, inv, out ff)
                    && ff >= 8 && ff <= 60) s.FocusFontSize = ff;
                int pw;
                if (d.TryGetValue("phonewidth", out v) && int.TryParse(v, out pw) && pw >= 300 && pw <= 480)
                    s.PhoneWidth = pw;
                int pf;
                if (d.TryGetValue("phonefont", out v) && int.TryParse(v, out pf) && pf >= 12 && pf <= 24)
                    s.PhoneFont = pf;
                if (d.TryGetValue("righttab", out v) && (v == "phone" || v == "material")) s.RightTab = v;
                if (d.TryGetValue("phonefull", out v) && (v == "scroll" || v == "page")) s.PhoneFullMode = v;
                if (d.TryGetValue("panes", out v))
                {
                    // int.TryParse writes 0 on failure, so a bad part becomes 0 before clamping.
                    // For example, "900,x,250" gives LeftW 600, RightW 300 (clamped up from 0) and
                    // TreeSplit 250, which is never clamped.
                    var pp = v.Split(',');   // LeftW,RightW,TreeSplit
                    if (pp.Length >= 3)
                    {
                        int.TryParse(pp[0], out s.LeftW);
                        int.TryParse(pp[1], out s.RightW);
                        int.TryParse(pp[2], out s.TreeSplit);
                    }
                    s.LeftW = Math.Max(200, Math.Min(600, s.LeftW));
                    s.RightW = Math.Max(300, Math.Min(800, s.RightW));
                }
                if (d.TryGetValue("win", out v))
                {
                    var p = v.Split(',');
                    // These values are taken unclamped, and a bad number becomes 0. With fewer
                    // than five parts, the window fields keep their defaults.
                    if (p.Length >= 5)
                    {
                        int.TryParse(p[0], out s.WinX); int.TryParse(p[1], out s.WinY);
                        int.TryParse(p[2], out s.WinW); int.TryParse(p[3], out s.WinH);
                        s.WinMax = p[4] == "1";
                    }
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                sb.AppendLine("font=" + FontName);
                sb.AppendLine("size=" + FontSize.ToString(inv));
                // Marker read by Load, which skips the line-spacing reset when it is present.
                sb.AppendLine("defaults=2");
                sb.AppendLine("spacing=" + LineSpacing.ToString(inv));
                sb.AppendLine("autoindent=" + (AutoIndent ? "1" : "0"));
                sb.AppendLine("setup=" + (Setup ? "1" : "0"));
                sb.AppendLine("tutorial=" + (TutorialDone ? "1" : "0"));
                sb.AppendLine("paranum=" + (ParaNum ? "1" : "0"));
                sb.AppendLine("righthidden=" + (RightHidden ? "1" : "0"));
                sb.AppendLine("theme=" + ThemeMode);
                sb.AppendLine("phonelight=" + (PhoneLight ? "1" : "0"));
                sb.AppendLine("folderlight=" + (FolderLight ? "1" : "0"));
                sb.AppendLine("root=" + Root);
                sb.AppendLine("lastwork=" + LastWork);
                sb.AppendLine("lastdoc=" + LastDoc);
                // Matches the eight-entry cap used by Load and AddRecent.
                sb.AppendLine("recent=" + string.Join("|", Recent.Take(8)));
                sb.AppendLine("focusback=" + C(FocusBack));
                sb.AppendLine("focusfore=" + C(FocusFore));
                sb.AppendLine("focuswidth=" + FocusWidth);
                sb.AppendLine("focusfont=" + FocusFontSize.ToString(inv));
                sb.AppendLine("phonewidth=" + PhoneWidth);
                sb.AppendLine("phonefont=" + PhoneFont);
                sb.AppendLine("righttab=" + RightTab);
                sb.AppendLine("phonefull=" + PhoneFullMode);
                sb.AppendLine(string.Format("panes={0},{1},{2}", LeftW, RightW, TreeSplit));
                sb.AppendLine(string.Format("win={0},{1},{2},{3},{4}", WinX, WinY, WinW, WinH, WinMax ? 1 : 0));
                // Written without a byte-order mark. Load reads the file as UTF-8, and the file is
                // fully replaced on each save.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Moves dir to the front, dropping any case-insensitive match first, and trims the list to
        /// eight. For example, [a..h] plus "c" becomes [c, a, b, d, e, f, g, h]. The change is only
        /// in memory until Save is called.
        /// </summary>
        public void AddRecent(string dir)
        {
            Recent.RemoveAll(x => string.Equals(x, dir, StringComparison.OrdinalIgnoreCase));
            Recent.Insert(0, dir);
            if (Recent.Count > 8) Recent.RemoveRange(8, Recent.Count - 8);
            LastWork = dir;
        }

        public Settings Clone()
        {
            // MemberwiseClone copies fields shallowly. Strings and Color values need no deeper
            // copy, but Recent would be shared, so it gets its own list to keep edits to the clone
            // from changing this instance.
            var c = (Settings)MemberwiseClone();
            c.Recent = new List<string>(Recent);
            return c;
        }
    }
}
