/*
 * Defines the folder and document tree node, linked up by Parent and down by Children, with Doc
 * set only on document nodes, and RevInfo, which holds one revision's number, time, character
 * count and note.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalvaVex
{
    internal class Node
    {
        public NodeKind Kind;
        public string Id;
        public string Name;
        public bool Fixed;
        public bool IsDoc { get { return Kind == NodeKind.Doc; } }
        public bool Open = true;    // 폴더 펼침
        public Node Parent;
        public List<Node> Children = new List<Node>();
        public Doc Doc;             // 문서일 때만
    }

    // ---------- 리비전 ----------
    internal class RevInfo
    {
        public int N;
        public DateTime Time;
        public int Chars;
        public string Note = "";
    }
}
