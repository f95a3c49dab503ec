using System;
using System.IO;

namespace ZalvaVex
{
    /// <summary>시작 메뉴 등록(사용자 전용, 관리자 권한 없이) — 폴더 "DraleNex" 안 "Lorvotia Writer.lnk".</summary>
    internal static class StartMenu
    {
        /// <summary>시작 메뉴 폴더 이름.</summary>
        public const string Group = "DraleNex";
        private const string OldName = "Lorvotia Writer (old)";

        /// <summary>
        /// Programs is the per-user Start-menu folder, which is why no admin rights are needed.
        /// </summary>
        private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Group);
        public static string LinkPath => Path.Combine(Dir, "Lorvotia Writer.lnk");

        /// <summary>WScript.Shell로 바로가기를 만든다. .NET 참조를 추가하지 않으려고 late-bound 호출로 다룬다.</summary>
        private static object Shortcut(string path)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            // If the ProgID is not registered, t is null and this throws. Register and Unregister
            // let that reach the caller; RegisteredExe and FixIfMoved swallow it.
            object shell = Activator.CreateInstance(t);
            // CreateShortcut loads an existing .lnk or starts a new one in memory. Nothing is
            // written until Save.
            return t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
        }
        private static void Set(object o, string name, object v) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, o, new object[] { v });
        private static object Get(object o, string name) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);

        /// <summary>바로가기가 가리키는 실행 파일. 바로가기가 없거나 읽지 못하면 null.</summary>
        public static string RegisteredExe()
        {
            try
            {
                if (!File.Exists(LinkPath)) { return null; }
                string t = Get(Shortcut(LinkPath), "TargetPath") as string;
                // An empty TargetPath is treated as not registered.
                return string.IsNullOrEmpty(t) ? null : t;
            }
            catch { return null; }
        }

        public static bool IsRegistered => File.Exists(LinkPath);

        /// <summary>지금 실행 파일을 가리키는 바로가기를 만든다(아이콘은 실행 파일의 첫 아이콘).</summary>
        public static void Register()
        {
            string exe = AppInfo.ExePath;
            Directory.CreateDirectory(Dir);
            object sc = Shortcut(LinkPath);
            Set(sc, "TargetPath", exe);
            Set(sc, "WorkingDirectory", Path.GetDirectoryName(exe));
            // ",0" selects the first icon in the exe.
            Set(sc, "IconLocation", exe + ",0");
            Set(sc, "Description", "웹소설 원고 쓰기");
            sc.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>자기가 만든 바로가기(폴더 "DraleNex" 안의 .lnk)만 지운다(자기가 만들지 않은 항목은 건드리지 않는 원칙).
        /// 폴더가 비었을 때만 치운다.</summary>
        public static void Unregister()
        {
            // Only this program's link is deleted. A failed delete here reaches the caller, while
            // failures removing the folder are ignored.
            if (File.Exists(LinkPath)) { File.Delete(LinkPath); }
            try
            {
                if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0) { Directory.Delete(Dir); }
            }
            catch { }
        }

        /// <summary>설치 경로가 바뀐 바로가기를 지금 실행 파일로 맞춘다.
        ///
        /// <para>옛 이름(<c>Lorvotia Writer (old).lnk</c>)의 바로가기가 있으면 지우고 다시 만든다.
        /// 등록되어 있으면서 대상이 지금 실행 파일과 다르면 다시 만든다.</para></summary>
        public static void FixIfMoved()
        {
            try
            {
                string old = Path.Combine(Dir, OldName + ".lnk");
                // The recreated link points at the current exe, so the target check below is
                // skipped.
                if (File.Exists(old)) { File.Delete(old); Register(); return; }

                if (IsRegistered)
                {
                    // Paths are compared ignoring case, as on Windows file systems.
                    if (!string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(ActualLinkName()), "Lorvotia Writer.lnk", StringComparison.Ordinal))
                    {
                        File.Delete(LinkPath);
                        Register();
                    }
                }
            }
            catch { }
        }

        /// <summary>폴더에 실제로 있는 이 프로그램의 바로가기 경로(없으면 LinkPath).</summary>
        private static string ActualLinkName()
        {
            string[] all = Directory.GetFiles(Dir, "*.lnk");
            foreach (string p in all) { if (string.Equals(p, LinkPath, StringComparison.OrdinalIgnoreCase)) { return p; } }
            return LinkPath;
        }
    }
}
