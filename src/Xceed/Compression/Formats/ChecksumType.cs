namespace Xceed.Compression.Formats
{
   /// <summary>
   /// Represents a checksum algorithm.
   /// </summary>
   public enum ChecksumType
   {
	   /// <summary>
	   /// Zlib's Adler32 checksum.
	   /// </summary>
	   Adler32,
	   /// <summary>
	   /// CRC32 checksum.
	   /// </summary>
	   CRC32
	}
}
