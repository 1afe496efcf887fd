namespace Xceed.Compression.CompressionEngine.Managed
{
    /// <summary>
    /// Represents the level of compression.
    /// </summary>
    internal enum CompressionLevel
    {
        /// <summary>
        /// These values follow zlib's numbering; -1 selects the library default level instead of an
        /// explicit one.
        /// </summary>
        Z_NO_COMPRESSION = 0,
        Z_BEST_SPEED = 1,
        Z_BEST_COMPRESSION = 9,
        Z_DEFAULT_COMPRESSION = -1
    }

    /// <summary>
    /// Represents the compression strategy.
    /// </summary>
    internal enum CompressionStrategy
    {
        /// <summary>
        /// Filtered data.
        /// </summary>
        Z_FILTERED = 1,
        /// <summary>
        /// Huffman only compression.
        /// </summary>
        Z_HUFFMAN_ONLY = 2,
        /// <summary>
        /// Default compression.
        /// </summary>
        Z_DEFAULT_STRATEGY = 0
    }

    /// <summary>
    /// Represents the flush value.
    /// </summary>
    internal enum FlushValue
    {
        /// <summary>
        /// The values follow zlib's flush numbering. Z_FINISH must be the last flush on a stream,
        /// since it completes the output.
        /// </summary>
        Z_NO_FLUSH      = 0,
        Z_PARTIAL_FLUSH = 1,
        Z_SYNC_FLUSH    = 2,
        Z_FULL_FLUSH    = 3,
        Z_FINISH        = 4
    }
}
