/*
 * Turns a whole byte array, or a slice of one, into a compressed or decompressed array in a single
 * static call. The short Compress and Decompress overloads fill in offset 0 and the full length,
 * plus Deflated at Normal level where those are omitted, and forward to the full overloads. The
 * full overloads check the range and the method, then run a Deflate or Deflate64 engine over the
 * slice. They trim the engine's output down to the returned byte count, so callers get an array of
 * exact length, while Stored copies the slice unchanged.
 */
using System;

namespace Xceed.Compression
{
	public class QuickCompression
	{
		/// <summary>
		/// Private so the class cannot be instantiated; every member is static.
		/// </summary>
		private QuickCompression()
		{
		}

		public static byte[] Compress( byte[] buffer )
		{
			// Checked here as well as in the full overload because buffer.Length is read before
			// that call is made.
			if( buffer == null )
				throw new ArgumentNullException( "buffer" );

			return QuickCompression.Compress( buffer, 0, buffer.Length, CompressionMethod.Deflated, CompressionLevel.Normal );
		}

		public static byte[] Compress( byte[] buffer, CompressionMethod method, CompressionLevel level )
		{
			if( buffer == null )
				throw new ArgumentNullException( "buffer" );

			return QuickCompression.Compress( buffer, 0, buffer.Length, method, level );
		}

		public static byte[] Compress( byte[] buffer, int offset, int count, CompressionMethod method, CompressionLevel level )
		{
			if( buffer == null )
				throw new ArgumentNullException( "buffer" );

			if( offset < 0 )
				ArgumentValidator.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

			if( count < 0 )
				ArgumentValidator.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

			// Written as buffer.Length - offset rather than offset + count so large values cannot
			// overflow; with a 12-byte buffer, offset 10 and count 5 gives 5 > 2 and is rejected,
			// and an offset past the end makes the right side negative, so even count 0 is
			// rejected.
			if( count > ( buffer.Length - offset ) )
				ArgumentValidator.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

			// Enum.IsDefined accepts only named members, so a method value cast from an arbitrary
			// integer is refused before the switch; level is passed on as its integer value.
			if( !Enum.IsDefined( typeof( CompressionMethod ), method ) )
			{
				ArgumentValidator.ThrowArgumentOutOfRangeException( "method", method, "The compression method is not a valid CompressionMethod member." );
			}

			switch( method )
			{
				case CompressionMethod.Deflated:
					byte[] outputBufferDeflated;
					// The compressor allocates the output array itself and returns the number of
					// bytes it wrote into it.
					int resultDeflated = ( new DeflateCompressor( (int)level ) ).Compress( buffer, offset, count, true, out outputBufferDeflated );

					// The engine's array can be longer than its data; for example, 40 bytes
					// written into a 64-byte array are copied into a new 40-byte array, and when
					// the sizes match the engine's array is returned as is.
					if( resultDeflated < outputBufferDeflated.Length )
					{
						byte[] newOutputBufferDeflated = new byte[ resultDeflated ];
						Buffer.BlockCopy( outputBufferDeflated, 0, newOutputBufferDeflated, 0, resultDeflated );
						outputBufferDeflated = newOutputBufferDeflated;
					}
					return outputBufferDeflated;
				case CompressionMethod.Deflated64:
					byte[] outputBufferDeflated64;
					// Same pattern as the Deflated case, using the Deflate64 engine.
					int resultDeflated64 = ( new Deflate64Compressor( (int)level ) ).Compress( buffer, offset, count, true, out outputBufferDeflated64 );

					if( resultDeflated64 < outputBufferDeflated64.Length )
					{
						byte[] newOutputBufferDeflated64 = new byte[ resultDeflated64 ];
						Buffer.BlockCopy( outputBufferDeflated64, 0, newOutputBufferDeflated64, 0, resultDeflated64 );
						outputBufferDeflated64 = newOutputBufferDeflated64;
					}
					return outputBufferDeflated64;
				case CompressionMethod.Stored:

					// Stored still copies into a new array, so the result never shares the
					// caller's buffer; count 0 yields an empty array.
					byte[] outputBufferStored = new byte[ count ];
					Array.Copy( buffer, offset, outputBufferStored, 0, count );
					return outputBufferStored;
				default:
					// Reached only by a defined method that has no case above.
					throw new CompressionInternalException();
			}
		}

		public static byte[] Decompress( byte[] buffer )
		{
			if( buffer == null )
				throw new ArgumentNullException( "buffer" );

			// The single-argument form assumes Deflated data; data made with another method needs
			// an overload that takes the method.
			return QuickCompression.Decompress( buffer, 0, buffer.Length, CompressionMethod.Deflated );
		}

		public static byte[] Decompress( byte[] buffer, CompressionMethod method )
		{
			if( buffer == null )
				throw new ArgumentNullException( "buffer" );

			return QuickCompression.Decompress( buffer, 0, buffer.Length, method );
		}

		public static byte[] Decompress( byte[] buffer, int offset, int count, CompressionMethod method )
		{
			if( buffer == null )
				throw new ArgumentNullException( "buffer" );

			if( offset < 0 )
				ArgumentValidator.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

			if( count < 0 )
				ArgumentValidator.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

			if( count > ( buffer.Length - offset ) )
				ArgumentValidator.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

			if( !Enum.IsDefined( typeof( CompressionMethod ), method ) )
			{
				ArgumentValidator.ThrowArgumentOutOfRangeException( "method", method, "The compression method is not a valid DecompressionMethod member." );
			}

			switch( method )
			{
				case CompressionMethod.Deflated:
					DeflateDecompressor inflater = new DeflateDecompressor();

					byte[] outputBufferDeflated;

					// Passed in as true; the decompressor may change it through ref, but neither
					// it nor outputBufferCount is read afterwards.
					bool outputBufferDeflatedCreated = true;
					int outputBufferCount = 0;
					// As with compression, the return value is taken as the count of valid bytes
					// in the engine's output array, and the trimming below relies on it.
					int resultDeflated = inflater.Decompress( buffer, offset, count, ref outputBufferDeflatedCreated, out outputBufferDeflated, out outputBufferCount );

					if( resultDeflated < outputBufferDeflated.Length )
					{
						byte[] newOutputBufferDeflated = new byte[ resultDeflated ];
						Buffer.BlockCopy( outputBufferDeflated, 0, newOutputBufferDeflated, 0, resultDeflated );
						outputBufferDeflated = newOutputBufferDeflated;
					}
					return outputBufferDeflated;
				case CompressionMethod.Deflated64:
					Deflate64Decompressor inflater64 = new Deflate64Decompressor();

					byte[] outputBufferDeflated64;

					bool outputBufferDeflated64Created = true;
					int outputBufferCount64 = 0;
					int resultDeflated64 = inflater64.Decompress( buffer, offset, count, ref outputBufferDeflated64Created, out outputBufferDeflated64, out outputBufferCount64 );

					if( resultDeflated64 < outputBufferDeflated64.Length )
					{
						byte[] newOutputBufferDeflated64 = new byte[ resultDeflated64 ];
						Buffer.BlockCopy( outputBufferDeflated64, 0, newOutputBufferDeflated64, 0, resultDeflated64 );
						outputBufferDeflated64 = newOutputBufferDeflated64;
					}
					return outputBufferDeflated64;
				case CompressionMethod.Stored:
					byte[] outputBufferStored = new byte[ count ];
					Array.Copy( buffer, offset, outputBufferStored, 0, count );
					return outputBufferStored;
				default:
					throw new CompressionInternalException();
			}
		}
	}
}
