namespace Xceed.Compression
{
   /// <summary>
   /// Used when creating compressed streams such as <see cref="Xceed.Compression.Formats.GZipCompressedStream"/>.
   /// </summary>
   public enum CompressionLevel
   {
	  /// <summary>
	  /// No compression.
	  /// </summary>
	  None    = 0,
	  /// <summary>
	  /// The fastest compression.
	  /// </summary>
      Lowest  = 1,
	  /// <summary>
	  /// A balance between speed and compression.
	  /// </summary>
      Normal  = 6,
	  /// <summary>
	  /// The highest compression.
	  /// </summary>
      Highest = 9,
   }
}
