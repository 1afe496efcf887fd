namespace Xceed.Compression
{
   /// <summary>
   /// Can be used when using the <see cref="Xceed.Compression.Formats.GZipCompressedStream"/> class.
   /// </summary>
   public enum CompressionMethod
   {
	  /// <summary>
	  /// No compression.
	  /// </summary>
      Stored = 0,
	  /// <summary>
	  /// Deflated.
	  /// </summary>
      Deflated = 8,
	  /// <summary>
	  /// Deflated using Deflate64 for better compression.
	  /// </summary>
      Deflated64 = 9
   }
}
