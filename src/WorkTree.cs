using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>
    /// 작품 트리 — 자료 트리(네 묶음과 그 안)나 원고 트리(원고와, 맨 끝에 휴지통). 문서 아래에는
    /// rev가 "r.1", "r.2"…로 달린다. 누르면 DocClicked/RevClicked, 오른쪽 클릭은 NodeMenu, 끌어 옮기면 Moved.
    /// </summary>
    internal class WorkTree : TreeView
    {
        public Work Work;
        public bool IsManuscript;
        /// <summary>rev 목록을 펼쳐 둔 문서 — 다시 그려도 남는다.</summary>
        public readonly HashSet<Doc> OpenDocs = new HashSet<Doc>();
        public event Action<Doc> DocClicked;
        public event Action<Doc, int> RevClicked;
        public event Action<Node, Point> NodeMenu;
        public event Action Moved;

        Doc currentDoc;
        int compareRev = -1;
        bool building;

        /// <summary>rev 줄의 Tag.</summary>
        class RevTag { public Doc Doc; public int N; }

        public WorkTree()
        {
            HideSelection = false;
            ShowLines = false;
            FullRowSelect = true;
            AllowDrop = true;
            BorderStyle = BorderStyle.None;
            DrawMode = TreeViewDrawMode.OwnerDrawText;
            ShowNodeToolTips = true;
        }

        /// <summary>가운데에 열린 문서 — 굵게 그린다.</summary>
        public Doc CurrentDoc
        {
            get { return currentDoc; }
            set { currentDoc = value; Invalidate(); }
        }

        /// <summary>나란히 보기의 왼쪽 rev (지금 문서의) — 강조색으로 그린다. 없으면 -1.</summary>
        public int CompareRev
        {
            get { return compareRev; }
            set { compareRev = value; Invalidate(); }
        }

        /// <summary>트리 노드 뒤의 Node — rev 줄이나 null이면 null.</summary>
        public static Node TagNode(TreeNode t) { return t?.Tag as Node; }

        // ── 만들기 ──

        public void Rebuild()
        {
            object keep = SelectedNode?.Tag;
            var keepRev = keep as RevTag;
            building = true;
            BeginUpdate();
            try
            {
                Nodes.Clear();
                if (Work == null) return;
                IEnumerable<Node> roots = IsManuscript ? Work.Manuscript.Children.Concat(new[] { Work.Trash }) : Work.Material.Children;
                foreach (Node n in roots) Nodes.Add(Make(n));
                TreeNode sel = keepRev != null ? RevNode(keepRev.Doc, keepRev.N) : keep is Node k ? Find(x => x.Tag == k) : null;
                if (sel != null) SelectedNode = sel;
            }
            finally { EndUpdate(); building = false; }
        }

        TreeNode Make(Node n)
        {
            var t = new TreeNode(n.IsDoc ? n.Doc.Title : n.Name) { Tag = n };
            if (n.IsDoc)
            {
                AddRevs(t, n.Doc);
                if (OpenDocs.Contains(n.Doc)) t.Expand();
                return t;
            }
            foreach (Node c in n.Children) t.Nodes.Add(Make(c));
            if (n.Open) t.Expand(); else t.Collapse();
            return t;
        }

        /// <summary>저장된 rev와, 아직 저장 전인 지금 rev.</summary>
        static void AddRevs(TreeNode t, Doc d)
        {
            var ns = d.Revs.Select(r => r.N).ToList();
            if (d.Rev > 0 && !ns.Contains(d.Rev)) ns.Add(d.Rev);
            foreach (int n in ns.OrderBy(x => x))
            {
                RevInfo ri = d.RevInfoOf(n);
                string note = ri == null ? "고치는 중" : ri.Note == "처음" ? "" : ri.Note;
                t.Nodes.Add(new TreeNode("r." + n + (note.Length > 0 ? "  " + note : ""))
                {
                    Tag = new RevTag { Doc = d, N = n },
                    ToolTipText = ri == null ? "" : ri.Time.ToString("yyyy-MM-dd HH:mm") + " · " + TextOps.N(ri.Chars) + "자"
                });
            }
        }

        /// <summary>문서 하나의 제목과 rev 줄을 다시 — 저장, 새 rev, 되돌리기, rev 지우기 뒤.</summary>
        public void RefreshDoc(Doc d)
        {
            TreeNode t = NodeOf(d);
            if (t == null) return;
            object sel = SelectedNode?.Tag;
            building = true;
            BeginUpdate();
            try
            {
                t.Text = d.Title;
                bool open = t.IsExpanded;
                t.Nodes.Clear();
                AddRevs(t, d);
                if (open) t.Expand();
                if (sel is RevTag r && r.Doc == d) SelectedNode = RevNode(d, r.N) ?? t;
            }
            finally { EndUpdate(); building = false; }
        }

        // ── 찾기·고르기 ──

        TreeNode Find(Func<TreeNode, bool> hit)
        {
            var stack = new Stack<TreeNode>(Nodes.Cast<TreeNode>().Reverse());
            while (stack.Count > 0)
            {
                TreeNode t = stack.Pop();
                if (hit(t)) return t;
                foreach (TreeNode c in t.Nodes.Cast<TreeNode>().Reverse()) stack.Push(c);
            }
            return null;
        }

        public TreeNode NodeOf(Doc d) { return d == null ? null : Find(t => TagNode(t)?.Doc == d); }

        TreeNode RevNode(Doc d, int n) { return NodeOf(d)?.Nodes.Cast<TreeNode>().FirstOrDefault(t => t.Tag is RevTag r && r.N == n); }

        public void SelectDoc(Doc d)
        {
            TreeNode t = NodeOf(d);
            if (t == null) return;
            SelectedNode = t;
            t.EnsureVisible();
        }

        public void SelectRev(Doc d, int n)
        {
            TreeNode t = RevNode(d, n);
            if (t == null) return;
            t.Parent.Expand();
            SelectedNode = t;
            t.EnsureVisible();
        }

        // 펼침·접음을 Node.Open과 OpenDocs에 적어 둔다
        protected override void OnAfterExpand(TreeViewEventArgs e) { base.OnAfterExpand(e); Opened(e.Node, true); }
        protected override void OnAfterCollapse(TreeViewEventArgs e) { base.OnAfterCollapse(e); Opened(e.Node, false); }

        void Opened(TreeNode t, bool open)
        {
            if (building || !(t.Tag is Node n)) return;
            if (!n.IsDoc) n.Open = open;
            else if (open) OpenDocs.Add(n.Doc);
            else OpenDocs.Remove(n.Doc);
        }

        // ── 누르기 ──

        protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            base.OnNodeMouseClick(e);
            // 펼침 단추(+/−)를 누른 것은 문서를 여는 것이 아니다
            if (HitTest(e.Location).Location == TreeViewHitTestLocations.PlusMinus) return;
            if (e.Button == MouseButtons.Right)
            {
                SelectedNode = e.Node;
                NodeMenu?.Invoke(TagNode(e.Node) ?? TagNode(e.Node.Parent), e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (e.Node.Tag is RevTag r) RevClicked?.Invoke(r.Doc, r.N);
            else if (TagNode(e.Node) is Node n && n.IsDoc) DocClicked?.Invoke(n.Doc);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right && GetNodeAt(e.Location) == null) NodeMenu?.Invoke(null, e.Location);
        }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            TreeNode t = e.Node;
            bool selected = (e.State & TreeNodeStates.Selected) != 0;
            bool bold = TagNode(t)?.Doc is Doc d && d == currentDoc
                        || t.Tag is RevTag r && r.N == r.Doc.Rev;
            bool compared = t.Tag is RevTag c && c.Doc == currentDoc && c.N == compareRev;
            Rectangle box = new Rectangle(e.Bounds.X, e.Bounds.Y, Math.Max(e.Bounds.Width, Width - e.Bounds.X), e.Bounds.Height);
            // Mono는 글자 칸보다 조금 넓게 흰 바탕을 깔아 두므로 그만큼 더 덮는다
            using (var back = new SolidBrush(selected ? Theme.C(AppInfo.AccentSoft) : BackColor)) e.Graphics.FillRectangle(back, Rectangle.Inflate(box, 3, 1));
            Color fore = compared ? Theme.C(AppInfo.Accent) : t.Tag is RevTag ? Theme.C(AppInfo.Dim) : ForeColor;
            using (Font f = bold ? new Font(Font, FontStyle.Bold) : null)
                TextRenderer.DrawText(e.Graphics, t.Text + (compared ? "  ◀ 비교" : ""), f ?? Font, box, fore,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        // ── 끌어 옮기기 ──

        // Mono는 끌기가 시작된 자리의 줄로 ItemDrag를 알리므로, 누른 줄을 따로 기억해 둔다
        TreeNode pressed;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            pressed = GetNodeAt(e.Location);
        }

        protected override void OnItemDrag(ItemDragEventArgs e)
        {
            base.OnItemDrag(e);
            if ((pressed ?? e.Item) is TreeNode t && TagNode(t) is Node n && !n.Fixed && n != Work?.Trash && !Work.IsInTrash(n))
                DoDragDrop(t, DragDropEffects.Move);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            e.Effect = e.Data.GetDataPresent(typeof(TreeNode)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            if (!(e.Data.GetData(typeof(TreeNode)) is TreeNode t) || !(TagNode(t) is Node n)) return;
            Point p = PointToClient(new Point(e.X, e.Y));
            TreeNode at = GetNodeAt(p);
            DropOn(n, at, at != null && p.Y > at.Bounds.Top + at.Bounds.Height / 2);
        }

        /// <summary>
        /// Moves n to where it was dropped: into a folder, or before a document (after it, when
        /// dropped on its lower half), or to the end of this tree's root on empty space. A rev
        /// line stands for its document. Work.Move refuses groups, a folder into itself and a
        /// drop straight under 자료; the trash takes nothing by dragging. A move that is made raises Moved.
        /// </summary>
        internal bool DropOn(Node n, TreeNode at, bool lowerHalf)
        {
            if (Work == null) return false;
            if (at?.Tag is RevTag) { at = at.Parent; lowerHalf = true; }
            Node target = TagNode(at);
            Node parent;
            int index;
            if (target == null) { parent = IsManuscript ? Work.Manuscript : Work.Material; index = -1; }
            else if (!target.IsDoc) { parent = target; index = -1; }
            else { parent = target.Parent; index = parent.Children.IndexOf(target) + (lowerHalf ? 1 : 0); }
            if (parent == Work.Trash || Work.IsInTrash(parent) || !Work.Move(n, parent, index)) return false;
            Moved?.Invoke();
            return true;
        }
    }
}
