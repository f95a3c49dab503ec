namespace ZalvaVex
{
    /// <summary>RoundButton의 모양.</summary>
    internal enum ButtonLook
    {
        /// <summary>강조색으로 채운 주 버튼 (확인, 새 작품).</summary>
        Accent,
        /// <summary>짙은 강조색으로 채운 고른 항목 (화면 모드에서 지금 모드).</summary>
        AccentSolid,
        /// <summary>테두리만 있는 버튼.</summary>
        Outline,
        /// <summary>도구 줄 버튼 — 올렸을 때만 바탕이 보인다.</summary>
        Tool,
        /// <summary>켜져 있는 도구 (단락 번호, 미리보기, 고른 탭).</summary>
        ToolOn,
        /// <summary>옅은 바탕에 테두리가 있는 보통 버튼.</summary>
        Normal
    }
}
