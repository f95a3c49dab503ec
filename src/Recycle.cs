using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace ZalvaVex
{
    /// <summary>OS 휴지통으로 보내기.</summary>
    internal static class Recycle
    {
        /// <summary>
        /// A path in dir that no file or folder holds yet: "name.ext", then "name (2).ext",
        /// "name (3).ext" and so on. ext carries its dot and may be empty.
        /// </summary>
        public static string FreeName(string dir, string name, string ext)
        {
            string p = Path.Combine(dir, name + ext);
            for (int n = 2; File.Exists(p) || Directory.Exists(p); n++)
                p = Path.Combine(dir, name + " (" + n + ")" + ext);
            return p;
        }

        /// <summary>파일이나 폴더를 휴지통으로 보낸다 (휴지통이 없는 곳에서는 지운다).</summary>
        public static void Send(string path)
        {
            if (Directory.Exists(path))
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }
    }
}
