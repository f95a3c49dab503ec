using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>오류 신고.</summary>
    internal class ReportForm : Form
    {
        public ReportForm(Settings settings, IList<string> errors, string info) { }
    }
}
