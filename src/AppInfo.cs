/*
 * Holds the application's fixed identity values, the link and colour constants shared by the
 * forms, and lookups for the icon, logo and folders. Several values can be overridden at run time
 * by environment variables: the update and report links, the data folder and the default root.
 * Resource lookups read embedded streams on each access instead of caching them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace ZalvaVex
{
    static class AppInfo
    {
        public const string Name = "ZalvaVex";
        public const string Id = "writer";
        public const string Version = "1.0.2.0";
        public const bool Store = false;
        public const string HomeUrl = "https://apps.example";
        public const string VersionUrl = "https://apps.example/writer/version.json";
        public const string VersionUrlFallback = "https://apps.example/pdftojpg/version.json";
        public const string ReportUrlDefault = "https://contact.example/report";
        public const string PageUrl = "https://apps.example/apps/writer/";
        public const string QnaUrl = "https://apps.example/qna/?cat=writer";

        /// <summary>
        /// Store is a constant false, so this yields the portable-edition text unless that constant
        /// is changed.
        /// </summary>
        public static string KindText { get { return Store ? "스토어판" : "포터블판"; } }
        public static string VersionText { get { return "V" + Version; } }
        /// <summary>
        /// A set IZ_UPDATE_URL replaces VersionUrl even when it is empty, because ?? only reacts to
        /// null.
        /// </summary>
        public static string UpdateUrl { get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; } }
        /// <summary>오류 신고를 받는 곳 — UpdateUrl처럼 IZ_REPORT_URL이 있으면 그것.</summary>
        public static string ReportUrl { get { return Environment.GetEnvironmentVariable("IZ_REPORT_URL") ?? ReportUrlDefault; } }

        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        /// <summary>
        /// Built anew on each read and may be null.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                // The embedded icon is tried first. A missing resource stream or a failing Icon
                // constructor falls through to the icon Windows associates with the executable,
                // and a failure there too gives null.
                try
                {
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalvaVex.app.ico"))
                        if (s != null) return new Icon(s);
                }
                catch { }
                try { return Icon.ExtractAssociatedIcon(ExePath); } catch { return null; }
            }
        }

        public static Image Logo
        {
            get
            {
                // The decoded image is copied into a new Bitmap, so the stream and the first Image
                // can be disposed here while the caller keeps a usable picture that it owns.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalvaVex.logo.png"))
                using (Image img = Image.FromStream(s)) return new Bitmap(img);
            }
        }

        /// <summary>
        /// Shared colour palette for forms and controls.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color AccentSoft = Color.FromArgb(253, 238, 226);
        public static readonly Color Navy = Color.FromArgb(31, 58, 104);
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Line = Color.FromArgb(222, 224, 228);
        public static readonly Color Panel = Color.FromArgb(246, 247, 249);

        /// <summary>
        /// Unlike UpdateUrl, an empty ZALVAVEX_DATA counts as unset. The folder is created on every
        /// read, so callers can write into it at once.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("ZALVAVEX_DATA");
                // Without the variable the folder is LocalApplicationData\TalleTo\Id, e.g.
                // ...\AppData\Local\TalleTo\writer for Id "writer".
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTo", Id);
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string DefaultRoot
        {
            // This folder is not created here. An empty ZALVAVEX_ROOT is kept as an empty path.
            get { return Environment.GetEnvironmentVariable("ZALVAVEX_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Iz Novel"); }
        }
    }
}
