namespace Xceed.Compression.CompressionEngine.Managed
{
	/// <summary>
    /// Represents a return code of the zlib library.
    /// </summary>
    internal enum ReturnCode
    {
        /// <summary>
        /// Everything was OK.
        /// </summary>
        Z_OK            = 0,
        /// <summary>
        /// Stream has ended.
        /// </summary>
        Z_STREAM_END    = 1,
        /// <summary>
        /// Need a dictionary to continue.
        /// </summary>
        Z_NEED_DICT     = 2,
        /// <summary>
        /// Errors occured.
        /// </summary>
        Z_ERRNO         = (-1),
        /// <summary>
        /// Stream state has been clobbered.
        /// </summary>
        Z_STREAM_ERROR  = (-2),
        /// <summary>
        /// Data was corrupted.
        /// </summary>
        Z_DATA_ERROR    = (-3),
        /// <summary>
        /// Insufficient memory.
        /// </summary>
        Z_MEM_ERROR     = (-4),
        /// <summary>
        /// Could not make progress because compression buffer is full/decompression buffer is empty.
        /// </summary>
        Z_BUF_ERROR     = (-5),
        /// <summary>
        /// Library version error.
        /// </summary>
        Z_VERSION_ERROR = (-6),
        /// <summary>
        /// Some kind of inner zlib error.
        /// </summary>
        Z_INTERNAL_ERROR = (-7)
    }
}
