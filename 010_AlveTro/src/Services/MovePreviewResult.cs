namespace AlveTro.Services
{
    /// <summary>
    /// One row of a move preview, pairing an entry's original key and value with the key and value
    /// it would have after the move.
    /// </summary>
    public class MovePreviewResult
    {
        /// <summary>
        /// Gets or sets the identifier of the item in the preview.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Gets or sets the original key associated with the item.
        /// </summary>
        public string OriginalKey { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the original value associated with this instance.
        /// </summary>
        public string OriginalValue { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the new key value for the current dictionary entry.
        /// </summary>
        public string NewKey { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the new value to be set or displayed.
        /// </summary>
        public string NewValue { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the action to be performed as a string value.
        /// </summary>
        public string Action { get; set; } = string.Empty;
        /// <summary>
        ///  Get or set value for current position
        /// </summary>
        public int CurrentPosition { get; set; }
        /// <summary>
        /// Get or set value for source position
        /// </summary>
        public int SourcePosition { get; set; }
        /// <summary>
        /// Gets or sets the direction in which the move operation is performed.
        /// </summary>
        public string MoveDirection { get; set; } = string.Empty;

    }
}
