namespace Xceed.Compression.CompressionEngine.Managed
{
    /// <summary>
    /// Represents the data type value.
    /// </summary>
    internal enum DataTypeValue
    {
        /// <summary>
        /// A data-type hint kept with zlib's numbering; Z_UNKNOWN means no guess has been made.
        /// </summary>
        Z_BINARY = 0,
        Z_ASCII = 1,
        Z_UNKNOWN = 2
    }
}
