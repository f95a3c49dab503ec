/*
 * Lets the user choose a folder. Pick uses the standard FolderBrowserDialog unless the dark theme
 * is on and the folder dialog is not excluded from it; in that case it shows FolderForm, a themed
 * tree of the desktop, documents and ready drives. Tree nodes list their subfolders only when
 * first expanded, using a placeholder child. The path box below the tree holds the result, so the
 * user can also type a path. Both dialogs return null on cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZalvaVex
{
    static class FolderPicker
    {
        public static string Pick(IWin32Window owner, string description, string start, bool newFolderButton = true)
        {
            if (!Theme.Dark || Theme.ExcludeFolder)
            {
                using (var d = new FolderBrowserDialog { Description = description })
                {
                    d.SelectedPath = start ?? "";
                    d.ShowNewFolderButton = newFolderButton;
                    return d.ShowDialog(owner) == DialogResult.OK ? d.SelectedPath : null;
                }
            }
            using (var f = new FolderForm(description, start, newFolderButton))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Selected : null;
        }

        class FolderForm : Form
        {
            /// <summary>
            /// The chosen folder is the trimmed box text, not the selected node, so a typed path
            /// wins.
            /// </summary>
            public string Selected { get { return txt.Text.Trim(); } }
            readonly TreeView tree;
            readonly TextBox txt;
            /// <summary>
            /// Placeholder child text that gives an unlisted node its expand button. It is a
            /// control character, which Windows folder names cannot contain.
            /// </summary>
            const string Dummy = "\u0001";

            public FolderForm(string description, string start, bool newFolderButton)
            {
                Ui.AutoScale(this);
                Text = "폴더 고르기 - " + AppInfo.Name;
                Icon = AppInfo.AppIcon;
                Font = Ui.Font;
                BackColor = AppInfo.Panel;
                FormBorderStyle = FormBorderStyle.Sizable;
                MinimizeBox = false; MaximizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(520, 520);
                MinimumSize = new Size(420, 420);

                var lbl = new Label { Text = description, Dock = DockStyle.Top, AutoSize = false, Height = 34, Padding = new Padding(14, 12, 14, 0) };
                tree = new TreeView
                {
                    Dock = DockStyle.Fill, HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
                    ItemHeight = EvenScaled(24), ShowLines = false, FullRowSelect = true
                };
                var treeHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 6, 14, 6) };
                treeHost.Controls.Add(tree);
                txt = new TextBox { Dock = DockStyle.Fill, Text = start ?? "" };
                var pathRow = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(14, 4, 14, 6) };
                pathRow.Controls.Add(txt);

                var bar = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(10, 8, 10, 8), BackColor = Color.White
                };
                var cancel = new Button { Text = "취소", Size = new Size(88, 30), DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 0, 0) };
                var ok = Ui.AccentButton("이 폴더 고르기");
                ok.Font = Ui.Bold; ok.Size = new Size(130, 32);
                // With an empty path the button does nothing and the form stays open.
                ok.Click += (o, e) =>
                {
                    if (Selected.Length == 0) return;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                // In the right-to-left bar the first button added sits at the far right: cancel,
                // then OK, then the optional new-folder button.
                bar.Controls.Add(cancel);
                bar.Controls.Add(ok);
                if (newFolderButton)
                {
                    var mk = Ui.ToolButton("+ 새 폴더", 96);
                    mk.Margin = new Padding(6, 0, 0, 0);
                    mk.Click += (o, e) => NewFolder();
                    bar.Controls.Add(mk);
                }

                // The Fill panel is added first, so the top and bottom docked controls added after
                // it claim their edges and the tree takes the space left over.
                Controls.Add(treeHost);
                Controls.Add(pathRow);
                Controls.Add(bar);
                Controls.Add(lbl);
                AcceptButton = ok;
                CancelButton = cancel;

                tree.BeforeExpand += (o, e) => Fill(e.Node);
                // Placeholder nodes have no string Tag and are ignored here.
                tree.AfterSelect += (o, e) => { var p = e.Node?.Tag as string; if (p != null) txt.Text = p; };

                Roots();
                Theme.Attach(this);
                // GoTo waits for Shown, so the tree expands once the form is laid out on screen.
                Shown += (o, e) => { GoTo(start); tree.Focus(); };
            }

            /// <summary>
            /// Scales a 96-dpi pixel size by Ui.Dpi and rounds odd results up to even: 24 at 120
            /// dpi gives 30, and at 108 dpi gives 27, which becomes 28.
            /// </summary>
            static int EvenScaled(int px)
            {
                int e = (int)(px * Ui.Dpi(null) / 96f);
                return e % 2 == 0 ? e : e + 1;
            }

            static TreeNode Node(string text, string path)
            {
                var n = new TreeNode(text) { Tag = path };
                n.Nodes.Add(Dummy);
                return n;
            }

            void Roots()
            {
                tree.BeginUpdate();
                try
                {
                    Special("바탕 화면", Environment.SpecialFolder.DesktopDirectory);
                    Special("문서", Environment.SpecialFolder.Personal);
                    // Drives that are not ready, such as an empty card reader, are skipped. A
                    // drive that throws is dropped alone and the others are still listed.
                    foreach (DriveInfo d in DriveInfo.GetDrives())
                    {
                        try
                        {
                            if (!d.IsReady) continue;
                            string label = string.IsNullOrEmpty(d.VolumeLabel) ? "로컬 디스크" : d.VolumeLabel;
                            // The name "C:\" is shown as "C:" after the volume label.
                            tree.Nodes.Add(Node(label + " (" + d.Name.TrimEnd('\\') + ")", d.RootDirectory.FullName));
                        }
                        catch { }
                    }
                }
                finally { tree.EndUpdate(); }
            }

            void Special(string name, Environment.SpecialFolder sf)
            {
                try { string p = Environment.GetFolderPath(sf); if (Directory.Exists(p)) tree.Nodes.Add(Node(name, p)); }
                catch { }
            }

            void Fill(TreeNode n)
            {
                // Works only while the placeholder is the node's sole child, so each folder is
                // read at most once and later expansions keep the nodes already listed.
                if (n.Nodes.Count != 1 || n.Nodes[0].Text != Dummy) return;
                n.Nodes.Clear();
                string p = n.Tag as string;
                try
                {
                    // Hidden and system folders are left out, and the rest are sorted by name,
                    // ignoring case, in the current culture.
                    foreach (DirectoryInfo d in new DirectoryInfo(p).GetDirectories()
                        .Where(x => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        var child = new TreeNode(d.Name) { Tag = d.FullName };
                        bool any = false;
                        // A child gets a placeholder only if it has subfolders, so empty folders
                        // show no expand button. An unreadable folder counts as empty.
                        try { any = d.EnumerateDirectories().Any(); } catch { }
                        if (any) child.Nodes.Add(Dummy);
                        n.Nodes.Add(child);
                    }
                }
                catch { }
            }

            void GoTo(string path)
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                try
                {
                    // Climbs to the nearest existing ancestor: with only D:\Books present,
                    // D:\Books\New\Draft becomes D:\Books. Reaching a path with no parent gives
                    // up.
                    while (!Directory.Exists(path))
                    {
                        string parent = Path.GetDirectoryName(path);
                        if (string.IsNullOrEmpty(parent)) return;
                        path = parent;
                    }
                    string full = Path.GetFullPath(path).TrimEnd('\\');
                    TreeNode best = null;
                    foreach (TreeNode r in tree.Nodes)
                    {
                        string rp = ((string)r.Tag).TrimEnd('\\');
                        // As below, the separator keeps a root "C:\Novel" from matching "C:\Novel2". A
                        // root that is only a separator, such as "/", matches every full path.
                        if (full.StartsWith(rp.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || string.Equals(rp, full, StringComparison.OrdinalIgnoreCase))
                            if (best == null || rp.Length > ((string)best.Tag).TrimEnd('\\').Length) best = r;
                    }
                    if (best == null) return;
                    TreeNode cur = best;
                    // Descends one level per pass, listing each node's children and following the
                    // child that equals or contains the target.
                    while (!string.Equals(((string)cur.Tag).TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase))
                    {
                        Fill(cur);
                        cur.Expand();
                        TreeNode next = null;
                        foreach (TreeNode c in cur.Nodes)
                        {
                            string cp = (c.Tag as string)?.TrimEnd('\\');
                            if (cp != null && (full.StartsWith(cp + "\\", StringComparison.OrdinalIgnoreCase) || string.Equals(cp, full, StringComparison.OrdinalIgnoreCase)))
                            { next = c; break; }
                        }
                        // No matching child, such as a hidden folder that was never listed, stops
                        // the descent at the deepest node reached.
                        if (next == null) break;
                        cur = next;
                    }
                    tree.SelectedNode = cur;
                    cur.EnsureVisible();
                    // The box gets the existing ancestor found above, not the full start path.
                    txt.Text = path;
                }
                catch { }
            }

            void NewFolder()
            {
                TreeNode sel = tree.SelectedNode;
                // The new folder goes under the selected node, or under the typed path when
                // nothing is selected. A parent that does not exist ends the action quietly.
                string parent = (sel?.Tag as string) ?? Selected;
                if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return;
                string name = Ui.Ask(this, "새 폴더", "새 폴더 이름", "새 폴더", false);
                if (string.IsNullOrWhiteSpace(name)) return;
                try
                {
                    string p = Path.Combine(parent, name.Trim());
                    Directory.CreateDirectory(p);
                    if (sel != null)
                    {
                        // An unlisted node is read fresh, which lists the new folder too. A node
                        // already listed just gets one node appended at the end.
                        if (sel.Nodes.Count == 1 && sel.Nodes[0].Text == Dummy) Fill(sel);
                        else sel.Nodes.Add(new TreeNode(Path.GetFileName(p)) { Tag = p });
                        sel.Expand();
                        foreach (TreeNode c in sel.Nodes)
                            if (string.Equals(c.Tag as string, p, StringComparison.OrdinalIgnoreCase)) { tree.SelectedNode = c; break; }
                    }
                    txt.Text = p;
                }
                catch (Exception ex) { Ui.Info(this, "폴더를 만들지 못했습니다.\n" + ex.Message); }
            }
        }
    }
}
