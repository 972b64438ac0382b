namespace RalteVio.Model
{
    /// <summary>What a view alignment did: moved, skipped, and skipped for want of two crossing axes.</summary>
    public sealed class ViewAlignmentResult
    {
        /// <summary>What the targets were aligned by, as it ends the sentence "Выровнено по …".</summary>
        public string ReferenceName { get; set; }
        public int AlignedCount { get; set; }

        /// <summary>Every target not moved, those without axes included.</summary>
        public int SkippedCount { get; set; }
        public int MissingAxesCount { get; set; }
    }
}
