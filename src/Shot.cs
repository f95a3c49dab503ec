using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>창이 실제 화면에 어떻게 그려지는지 PNG로 남긴다.
    ///
    /// <para>환경변수 <c>IZ_SHOT</c>에 PNG 경로를 넣으면 창이 뜬 뒤 디자인 크기(배율 적용)로 키우고,
    /// <c>IZ_SHOT_DELAY</c>초(기본 4초) 뒤 그 창만 캡처해 저장한다. 크기 기록은 <c>.log.txt</c>, 실패는 <c>.err.txt</c>에 남긴다.</para>
    ///
    /// <para>키우는 창에는 WM_GETMINMAXINFO를 받는 NativeWindow를 붙여 화면보다 크게도 키울 수 있게 한다.</para>
    /// </summary>
    internal static class Shot
    {
        /// <summary>
        /// This is read once, when the type is first used. On is true only for a non-empty IZ_SHOT.
        /// </summary>
        public static readonly string File = Environment.GetEnvironmentVariable("IZ_SHOT");
        public static bool On => !string.IsNullOrEmpty(File);

        /// <summary>환경변수 IZ_SHOT_OS의 값.</summary>
        public static string Os => Environment.GetEnvironmentVariable("IZ_SHOT_OS");

        /// <summary>IZ_UI_SCALE(1~3)을 읽는다. 없거나 범위를 벗어나면 1배.</summary>
        public static float ReadScale()
        {
            float k;
            // Parsing uses the invariant culture, so "1.5" reads the same under any locale. For
            // example, "2" gives 2, while "0.5", "abc" or a missing value gives 1.
            return float.TryParse(Environment.GetEnvironmentVariable("IZ_UI_SCALE"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out k) && k >= 1f && k <= 3f ? k : 1f;
        }

        /// <summary>배율을 맞추고, 창이 뜨면 디자인 크기로 키운 뒤 찍는다.</summary>
        public static void Attach(Form f, Size design)
        {
            // Without IZ_SHOT nothing happens: no scaling, no hook and no capture.
            if (!On) { return; }
            float s = Ui.K(f);
            if (s != 1f) { f.Scale(new SizeF(s, s)); }

            // The hook needs a window handle. It is attached now if the handle exists, otherwise
            // when the handle is created.
            if (f.IsHandleCreated) { Bigger(f); }
            else { f.HandleCreated += (o, e) => Bigger(f); }
            f.Shown += async (o, e) =>
            {
                float now = Ui.K(f);
                Size frame = f.Size - f.ClientSize;
                // 배율을 적용한 디자인 크기에 프레임을 더한 크기로 키운다.
                f.StartPosition = FormStartPosition.Manual;
                // Example: a design of 800×600 at k=1.5 with a 16×39 frame gives 1216×939.
                int targetW = (int)(design.Width * now) + frame.Width;
                int targetH = (int)(design.Height * now) + frame.Height;
                // 0x14 is SWP_NOZORDER|SWP_NOACTIVATE. Without SWP_NOMOVE, the window is also
                // moved to 0,0.
                SetWindowPos(f.Handle, IntPtr.Zero, 0, 0, targetW,
                    targetH, 0x14);
                // Logging want, got and the track limit side by side shows whether Windows clamped
                // the size.
                System.IO.File.WriteAllText(File + ".log.txt",
                    $"k={now} design={design} want={targetW}x{targetH} got={f.Size} client={f.ClientSize} track={SystemInformation.MaxWindowTrackSize}");
                double delay;
                // An unparsable or missing value waits 4 seconds. The await keeps the UI thread
                // free, so the window can paint before capture.
                await Task.Delay(TimeSpan.FromSeconds(double.TryParse(Environment.GetEnvironmentVariable("IZ_SHOT_DELAY"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out delay) ? delay : 4));
                // Errors go to a file because an exception from an async void handler would be
                // raised on the UI thread.
                try { Save(f); } catch (Exception ex) { System.IO.File.WriteAllText(File + ".err.txt", ex.ToString()); }
            };
        }

        #pragma warning disable CS0169, CS0649
        // WM_GETMINMAXINFO(36)의 구조체.
        [StructLayout(LayoutKind.Sequential)] private struct MINMAXINFO
        {
            public int ResX, ResY, MaxSizeX, MaxSizeY, MaxPosX, MaxPosY, MinTrackX, MinTrackY, MaxTrackX, MaxTrackY;
        }
        #pragma warning restore

        /// <summary>WM_GETMINMAXINFO(36)에 닿을 때 MaxTrackSize를 6000×6000으로 놓는 NativeWindow — 창을 화면보다 크게도 키울 수 있게 한다.</summary>
        private class BigWindow : NativeWindow
        {
            protected override void WndProc(ref Message m)
            {
                // Base runs first so Windows fills in its defaults. Only the max track size is
                // then overwritten.
                base.WndProc(ref m);
                if (m.Msg == 36) // WM_GETMINMAXINFO
                {
                    var mm = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                    mm.MaxTrackX = mm.MaxTrackY = 6000;
                    Marshal.StructureToPtr(mm, m.LParam, false);
                }
            }
        }

        /// <summary>
        /// Keeps every BigWindow referenced for the life of the process.
        /// </summary>
        private static readonly System.Collections.Generic.List<NativeWindow> hooks = new System.Collections.Generic.List<NativeWindow>();

        private static void Bigger(Form f)
        {
            var h = new BigWindow();
            h.AssignHandle(f.Handle);
            hooks.Add(h);
        }

        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        // 실제 화면이 아니라 창이 그리는 비트맵을 가져온다.
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        // 9 = DWMWA_EXTENDED_FRAME_BOUNDS(그림자를 뺀 창 경계).
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);

        private static void Save(Form f)
        {
            // The bitmap covers the full window rectangle, including the shadow area. The crop
            // below trims it.
            RECT wr; GetWindowRect(f.Handle, out wr);              // 윈도우 크기로 그림 크기 잡기
            RECT clean = wr;                                        // 그림자를 뺀 경계, 실패하면 창 크기 그대로
            // 0 is S_OK. On any other result, clean stays equal to wr and the crop keeps the whole
            // image.
            if (DwmGetWindowAttribute(f.Handle, 9, out RECT fr, Marshal.SizeOf(typeof(RECT))) == 0) { clean = fr; }
            using (var bmp = new Bitmap(wr.R - wr.L, wr.B - wr.T, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                // The HDC is released before the bitmap is used again, because GDI+ refuses the
                // bitmap while the HDC is held.
                IntPtr dc = g.GetHdc(); PrintWindow(f.Handle, dc, 2); g.ReleaseHdc(dc);   // 2 = PW_RENDERFULLCONTENT (PrintWindow)
                // Converts screen coordinates to bitmap coordinates. For example, a window left of
                // -7 and a frame left of 0 crop from x=7.
                var roi = new Rectangle(clean.L - wr.L, clean.T - wr.T, clean.R - clean.L, clean.B - clean.T);
                using (var cut = bmp.Clone(roi, PixelFormat.Format32bppArgb)) { cut.Save(File, ImageFormat.Png); }
            }
        }
    }
}
