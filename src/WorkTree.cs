using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalvaVex
{
    /// <summary>자료·원고 트리.</summary>
    internal class WorkTree : TreeView
    {
        public Work Work;
        public bool IsManuscript;
        public Doc CurrentDoc;
        public int CompareRev = -1;
        public readonly HashSet<Doc> OpenDocs = new HashSet<Doc>();
        public event Action<Doc> DocClicked;
        public event Action<Doc, int> RevClicked;
        public event Action<Node, Point> NodeMenu;
        public event Action Moved;

        public void Rebuild() { }
        public void RefreshDoc(Doc d) { }
        public TreeNode NodeOf(Doc d) { return null; }
        public void SelectDoc(Doc d) { }
        public void SelectRev(Doc d, int n) { }
        public static Node TagNode(TreeNode t) { return t?.Tag as Node; }
    }
}
