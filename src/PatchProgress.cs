/*
 * One progress update sent through IProgress: a message, its kind and a percent.
 */
namespace CalbeTra.Core
{
    public sealed class PatchProgress
    {
        /// <summary>0–100, or -1 for indeterminate.</summary>
        public double Percent { get; set; }
        public string Message { get; set; }
        public PatchProgressKind Kind { get; set; }
    }
}
