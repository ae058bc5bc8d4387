/*
 * The patcher's saved settings. The int flags are 0 or 1 and are read through Flag01JsonConverter,
 * so legacy or hand-written true, "1" or "false" load as 0/1; the derived flags are not saved.
 */
using Newtonsoft.Json;

namespace CalbeTra.Core
{
    /// <summary>
    /// Deserialization runs these initializers first and sets only the keys present in the JSON, so
    /// a missing key keeps its PatcherConstants default.
    /// </summary>
    public sealed class PatcherSettings
    {
        public string LastDirectory { get; set; }

        [JsonConverter(typeof(Flag01JsonConverter))]
        public int RunAfterPatch { get; set; } = PatcherConstants.DefaultRunAfterPatch;

        [JsonConverter(typeof(Flag01JsonConverter))]
        public int RepatchAll { get; set; } = PatcherConstants.DefaultRepatchAll;

        [JsonConverter(typeof(Flag01JsonConverter))]
        public int UpdateMaps { get; set; } = PatcherConstants.DefaultUpdateMaps;

        [JsonConverter(typeof(Flag01JsonConverter))]
        public int FirstUse { get; set; } = PatcherConstants.DefaultFirstUse;

        [JsonConverter(typeof(Flag01JsonConverter))]
        public int EnableSound { get; set; } = PatcherConstants.DefaultEnableSound;

        [JsonConverter(typeof(Flag01JsonConverter))]
        public int UseEqemu { get; set; } = PatcherConstants.DefaultUseEqemu;

        [JsonConverter(typeof(Flag01JsonConverter))]
        public int AutoSplit { get; set; } = PatcherConstants.DefaultAutoSplit;

        /// <summary>
        /// LogSplitSize is a size, not a 0/1 flag, so it is read without Flag01JsonConverter.
        /// </summary>
        public int LogSplitSize { get; set; } = PatcherConstants.DefaultLogSplitSize;

        /// <summary>
        /// JsonIgnore keeps this out of the saved file. It reads true only when UpdateMaps is
        /// exactly 1.
        /// </summary>
        [JsonIgnore]
        public bool ShouldUpdateMaps
        {
            get { return UpdateMaps == 1; }
        }

        /// <summary>
        /// Also JsonIgnore'd. Only FirstUse == 1 counts as first use.
        /// </summary>
        [JsonIgnore]
        public bool IsFirstUse
        {
            get { return FirstUse == 1; }
        }
    }
}
