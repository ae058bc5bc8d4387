/*
 * Outcome of a patch run; InitialMismatches is filled only when first-use validation ran.
 */
using System.Collections.Generic;

namespace CalbeTra.Core
{
    public sealed class PatchResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public string Message { get; set; }
        public List<string> InitialMismatches { get; set; }
    }
}
