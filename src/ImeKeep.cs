/*
 * Saves the IME open and conversion state of one control and applies it to another, through the
 * imm32 input-context API. The state is kept in static fields, so each Save replaces what the next
 * Restore applies. Restore does nothing until some Save has read a conversion state. Any exception
 * from these calls sets broken, and every later Save and Restore then returns at once. When
 * IZ_TEST_VIEW is set, Report writes each step to ime_state.txt in the data folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalvaVex
{
    static class ImeKeep
    {
        [DllImport("imm32.dll")] static extern IntPtr ImmGetContext(IntPtr h);
        [DllImport("imm32.dll")] static extern bool ImmReleaseContext(IntPtr h, IntPtr c);
        [DllImport("imm32.dll")] static extern bool ImmGetOpenStatus(IntPtr c);
        [DllImport("imm32.dll")] static extern bool ImmSetOpenStatus(IntPtr c, bool open);
        [DllImport("imm32.dll")] static extern bool ImmGetConversionStatus(IntPtr c, out int conv, out int sent);
        [DllImport("imm32.dll")] static extern bool ImmSetConversionStatus(IntPtr c, int conv, int sent);

        static bool have = false;
        static bool open = false;
        static int conv = 0, sent = 0;
        static bool broken = false;

        public static Control Focused(ContainerControl f)
        {
            Control c = f.ActiveControl;
            // Descends through nested containers, such as a user control or split container, to
            // the innermost active control. The result is null if the form has no active control.
            while (c is ContainerControl cc && cc.ActiveControl != null)
                c = cc.ActiveControl;
            return c;
        }

        public static void Save(Control c)
        {
            if (broken || c == null || !c.IsHandleCreated) return;
            try
            {
                IntPtr ctx = ImmGetContext(c.Handle);
                if (ctx == IntPtr.Zero) return;
                try
                {
                    open = ImmGetOpenStatus(ctx);
                    // have is set only when the conversion state was read, so Restore cannot apply
                    // the starting zeros.
                    if (ImmGetConversionStatus(ctx, out conv, out sent)) { have = true; }
                }
                finally { ImmReleaseContext(c.Handle, ctx); }
                Report("save", c);
            }
            catch { broken = true; }
        }

        public static void Restore(Control c)
        {
            if (broken || !have || c == null || !c.IsHandleCreated) return;
            try
            {
                IntPtr ctx = ImmGetContext(c.Handle);
                if (ctx == IntPtr.Zero) return;
                try
                {
                    Report("before", c, ctx);
                    // Open status and conversion mode are written only when they differ. The
                    // target's own sentence mode is passed back unchanged.
                    if (ImmGetOpenStatus(ctx) != open) ImmSetOpenStatus(ctx, open);
                    int cv, sn;
                    ImmGetConversionStatus(ctx, out cv, out sn);
                    if (cv != conv) ImmSetConversionStatus(ctx, conv, sn);
                }
                finally { ImmReleaseContext(c.Handle, ctx); }
                Report("after", c);
            }
            catch { broken = true; }
        }

        static void Report(string step, Control c, IntPtr ctx = default(IntPtr))
        {
            if (Environment.GetEnvironmentVariable("IZ_TEST_VIEW") == null) return;
            try
            {
                bool o; int cv, sn;
                // A context passed in from Restore is reused; otherwise Report takes and releases
                // its own, as Save calls it after releasing.
                if (ctx == IntPtr.Zero)
                {
                    IntPtr h = ImmGetContext(c.Handle);
                    if (h == IntPtr.Zero) return;
                    try { o = ImmGetOpenStatus(h); ImmGetConversionStatus(h, out cv, out sn); }
                    finally { ImmReleaseContext(c.Handle, h); }
                }
                else { o = ImmGetOpenStatus(ctx); ImmGetConversionStatus(ctx, out cv, out sn); }
                // One line per step: the step name, 1 or 0 for the open status, and the conversion
                // value. Reading DataDir also creates the folder.
                File.AppendAllText(Path.Combine(AppInfo.DataDir, "ime_state.txt"),
                    string.Format("{0} {1} {2}\r\n", step, o ? 1 : 0, cv));
            }
            catch { }
        }
    }
}
