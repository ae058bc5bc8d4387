namespace CalbeTra.Core
{
    /// <summary>What a progress message tells: plain status or how the run ended.</summary>
    public enum PatchProgressKind
    {
        Status,
        Warning,
        Error,
        Cancelled,
        Completed,
    }
}
