namespace ZalvaVex
{
    /// <summary>보기 작품.</summary>
    internal static class Sample
    {
        public static void Make(string folder) { }
    }
}
