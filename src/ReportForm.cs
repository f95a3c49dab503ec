using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>
    /// 오류 신고 — 버전, 최근 오류 줄, 작품 정보와 사용자가 적은 글을 AppInfo.ReportUrl로 보낸다
    /// (JSON, HTTP POST). 보냈는지, 못 보냈으면 왜인지 창에 적는다.
    /// </summary>
    internal class ReportForm : Form
    {
        readonly Settings settings;
        readonly string[] errors;
        readonly string info;
        internal readonly TextBox txtMessage;
        readonly Label lblState;
        readonly RoundButton btnSend;

        public ReportForm(Settings settings, IEnumerable<string> errors, string info)
        {
            this.settings = settings;
            this.errors = (errors ?? Enumerable.Empty<string>()).ToArray();
            this.info = info;
            Ui.AutoScale(this);
            Text = "오류 신고 - ZalvaVex";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = AppInfo.Panel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(18, 14, 18, 12) };
            root.Controls.Add(new Label { Text = "ZalvaVex " + AppInfo.VersionText + " " + AppInfo.KindText, AutoSize = true, Font = Ui.Bold, ForeColor = AppInfo.Navy, Margin = new Padding(0, 0, 0, 8) });
            root.Controls.Add(new Label { Text = "최근 오류", AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
            root.Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(460, 84),
                Text = this.errors.Length > 0 ? string.Join(Environment.NewLine, this.errors.Skip(Math.Max(0, this.errors.Length - 20))) : "(최근 오류 없음)",
                Margin = new Padding(0, 0, 0, 6)
            });
            if (!string.IsNullOrEmpty(info)) root.Controls.Add(new Label { Text = info, AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 0, 0, 8) });
            root.Controls.Add(new Label { Text = "무엇을 하다가 어떤 일이 있었는지 적어 주세요", AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
            txtMessage = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Size = new Size(460, 120), AcceptsReturn = true, Margin = new Padding(0, 0, 0, 8) };
            root.Controls.Add(txtMessage);
            lblState = new Label { AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = AppInfo.Dim, Margin = new Padding(0, 0, 0, 8) };
            root.Controls.Add(lblState);
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
            var close = new Button { Text = "닫기", AutoSize = true, MinimumSize = new Size(80, 30), DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 0, 0) };
            btnSend = Ui.AccentButton("보내기");
            btnSend.Font = Ui.Bold; btnSend.Size = new Size(96, 32);
            btnSend.Click += async (o, e) => await SendAsync();
            row.Controls.Add(close);
            row.Controls.Add(btnSend);
            root.Controls.Add(row);
            Controls.Add(root);
            CancelButton = close;
            Theme.Attach(this);
        }

        /// <summary>보낼 글 — 버전, 사용자의 글, 오류 줄, 작품 정보, 고장과 닿을 만한 설정.</summary>
        string Body()
        {
            var s = settings;
            return MiniJson.WriteLine(new Dictionary<string, object>
            {
                ["app"] = AppInfo.Name, ["version"] = AppInfo.Version, ["kind"] = AppInfo.KindText,
                ["message"] = txtMessage.Text.Trim(),
                ["errors"] = errors.Cast<object>().ToList(),
                ["info"] = info,
                ["os"] = Environment.OSVersion.ToString(), ["clr"] = Environment.Version.ToString(),
                ["settings"] = new Dictionary<string, object>
                {
                    ["theme"] = s.ThemeMode, ["font"] = s.FontName, ["size"] = s.FontSize, ["spacing"] = s.LineSpacing,
                    ["autoindent"] = s.AutoIndent, ["paranum"] = s.ParaNum, ["righthidden"] = s.RightHidden, ["righttab"] = s.RightTab,
                    ["phonewidth"] = s.PhoneWidth, ["phonefont"] = s.PhoneFont, ["phonefull"] = s.PhoneFullMode,
                    ["scale"] = Ui.Scale,
                },
            });
        }

        /// <summary>보내고 결과를 창에 적는다. 보냈으면 true.</summary>
        internal async Task<bool> SendAsync()
        {
            btnSend.Enabled = false;
            Say("보내는 중…", AppInfo.Dim);
            string url = AppInfo.ReportUrl, body = Body();
            string fail = await Task.Run(() => Post(url, body));
            btnSend.Enabled = true;
            if (fail == null) Say("보냈습니다. 알려 주셔서 고맙습니다.", AppInfo.Ok);
            else Say("보내지 못했습니다: " + fail, AppInfo.Bad);
            return fail == null;
        }

        void Say(string text, Color c) { lblState.Text = text; lblState.ForeColor = c; }

        /// <summary>null when the server took the report (a 2xx answer), else why not.</summary>
        static string Post(string url, string body)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.UserAgent = "ZalvaVex/" + AppInfo.Version;
                req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                byte[] data = new UTF8Encoding(false).GetBytes(body);
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode / 100 == 2 ? null : "서버 답 " + (int)resp.StatusCode;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse r) { return "서버 답 " + (int)r.StatusCode; }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
