using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

// 창을 띄우는 시험은 한 스레드씩 — Mono의 X11 연결은 하나다
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvaVex.Tests
{
    /// <summary>Shows a control in a form of the given size and lets it lay out.</summary>
    static class TestUi
    {
        public static Form Host(Control c, int w, int h)
        {
            var f = new Form { ClientSize = new Size(w, h), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), ShowInTaskbar = false };
            c.Dock = DockStyle.Fill;
            f.Controls.Add(c);
            f.Show();
            Pump();
            return f;
        }

        public static void Pump()
        {
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "zv_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
