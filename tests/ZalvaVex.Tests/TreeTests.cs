/*
 * Puts a WorkTree on a hosted form over a fresh work that holds one folder. It checks how Rebuild
 * lays out folders, documents, revisions and the trash, and that expand and collapse state
 * survives a rebuild. It also checks that DropOn moves nodes through the work or refuses without
 * changing anything. Show flattens the tree into one string so a whole layout can be compared at
 * once.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalvaVex.Tests
{
    public class TreeTests
    {
        /// <summary>
        /// Each node is its text, followed by its children in parentheses, with siblings separated
        /// by spaces.
        /// </summary>
        static string Show(TreeNodeCollection ns) =>
            string.Join(" ", ns.Cast<TreeNode>().Select(t => t.Text + (t.Nodes.Count > 0 ? "(" + Show(t.Nodes) + ")" : "")));

        /// <summary>A manuscript tree on screen over a new work that holds the folder 1부.</summary>
        static WorkTree Make(out Work w, out Node part, out Form f)
        {
            var tree = new WorkTree { IsManuscript = true };
            f = TestUi.Host(tree, 300, 400);
            // The temporary folder is made here, and each test removes it through w.Dir.
            w = Work.Create(TestUi.TempDir(), "시험", 5500);
            part = w.AddFolder(w.Manuscript, "1부");
            return tree;
        }

        [Fact]
        public void RebuildShowsFoldersDocsRevsAndTrashInOrder()
        {
            WorkTree tree = Make(out Work w, out Node part, out Form f);
            try
            {
                Doc d1 = w.AddDoc(part, "1화\n\n 글", -1, true);
                // d1 seals rev 1, then saves an edit as rev 2 labelled "초고2", which shows in the
                // tree as "r.2  초고2".
                d1.Seal(); d1.BeginEdit(); d1.Save("1화\n\n 고친 글", "초고2");
                w.AddDoc(w.Manuscript, "2화\n\n 아직 rev 없음");
                Doc gone = w.AddDoc(w.Manuscript, "버린 글\n\n", -1, true);
                w.ToTrash(gone.Node);
                tree.Work = w;
                tree.Rebuild();
                // The trash comes last, and a document with no revision has no child rows.
                Assert.Equal("1부(1화(r.1 r.2  초고2)) 2화 휴지통(버린 글(r.1))", Show(tree.Nodes));
                Assert.True(tree.Nodes[0].IsExpanded);
                Assert.False(tree.Nodes[2].IsExpanded);
                // TagNode maps a tree row back to its work Node. A revision row or null gives
                // null.
                Assert.Same(d1.Node, WorkTree.TagNode(tree.NodeOf(d1)));
                Assert.Null(WorkTree.TagNode(tree.NodeOf(d1).Nodes[0]));
                Assert.Null(WorkTree.TagNode(null));

                // 펼친 rev 목록과 접은 폴더는 다시 그려도 그대로
                tree.NodeOf(d1).Expand();
                tree.Nodes[0].Collapse();
                // Collapsing the row also closes the folder in the work, which is how Rebuild
                // keeps it collapsed.
                Assert.False(part.Open);
                tree.Rebuild();
                // OpenDocs lists the documents whose revision list is expanded.
                Assert.Contains(d1, tree.OpenDocs);
                Assert.False(tree.Nodes[0].IsExpanded);
                Assert.True(tree.NodeOf(d1).IsExpanded);
            }
            finally { f.Dispose(); Directory.Delete(w.Dir, true); }
        }

        [Fact]
        public void DroppingMovesThroughWorkAndRefusedDropsChangeNothing()
        {
            WorkTree tree = Make(out Work w, out Node part, out Form f);
            try
            {
                Doc a = w.AddDoc(w.Manuscript, "1화\n\n");
                Doc b = w.AddDoc(w.Manuscript, "2화\n\n");
                tree.Work = w;
                tree.Rebuild();
                int moved = 0;
                tree.Moved += () => { moved++; tree.Rebuild(); };   // MainForm도 옮긴 뒤 다시 그린다

                // Passing false, the upper half of the target, puts the dropped node before the
                // target.
                Assert.True(tree.DropOn(b.Node, tree.NodeOf(a), false));   // 1화 윗쪽 절반에 → 1화 앞
                Assert.Equal(new[] { "1부", "2화", "1화" }, w.Manuscript.Children.Select(n => n.IsDoc ? n.Doc.Title : n.Name));
                Assert.True(tree.DropOn(a.Node, tree.Nodes[0], false));      // 폴더에 → 그 안
                Assert.Same(part, a.Node.Parent);
                Assert.Equal(2, moved);

                // Refused drops return false, never raise Moved, and leave every parent as it was.
                Assert.False(tree.DropOn(part, tree.Nodes[0].Nodes[0], true));   // 폴더를 제 안으로
                Assert.False(tree.DropOn(w.Group("설정"), null, false));          // 고정 묶음
                Assert.False(tree.DropOn(b.Node, tree.Nodes[tree.Nodes.Count - 1], false));   // 휴지통
                Assert.Equal(2, moved);
                Assert.Same(part, a.Node.Parent);
                Assert.Same(w.Manuscript, b.Node.Parent);
            }
            finally { f.Dispose(); Directory.Delete(w.Dir, true); }
        }
    }
}
