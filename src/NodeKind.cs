namespace ZalvaVex
{
    /// <summary>트리 항목의 종류 — 폴더 또는 문서.</summary>
    internal enum NodeKind
    {
        Folder,
        Doc
    }
}
