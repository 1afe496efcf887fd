/*
 * Compresses written bytes into GZIP on the inner stream, unless header checking is on and the
 * first write already starts with a GZIP header, in which case every write goes to the inner
 * stream unchanged. The choice is made once, on the first Write, and kept in _compStream, which
 * Flush and Close then act on.
 */
using System;
using System.IO;

/// <summary>
/// A <see cref="System.IO.Stream"/> decorator that compress the written data into GZIP format.
/// </summary>
internal class GZipWriteStream : GZipStreamBase
{
	bool _checkHeader;
	Stream _innerStream;
	/// <summary>
	/// Stays null until the first Write, so Close or Flush before any write does nothing.
	/// </summary>
	Stream _compStream;

	public GZipWriteStream(Stream inner, bool checkHeader)
	{
		if(inner==null)
			throw new ArgumentNullException("inner");

		_innerStream = inner;
		_checkHeader = checkHeader;
	}
	
	bool IsGZipData(byte[] data, int offset, int count)
	{
		// A first write shorter than three bytes can't be recognised as GZIP, so it gets
		// compressed.
		if(count<3)
			return false;
		if(data[offset+0]!=0x1F)
			return false;
		if(data[offset+1]!=0x8B)
			return false;
		if(data[offset+2]!=0x08)
			return false;

		return true;
	}

	
	/// <summary>
	/// Stop write, and flush all data to the inner stream writer.
	/// </summary>
	public override void Close()
	{
		if(_compStream!=null)
			_compStream.Close();
	}

	public override void Flush()
	{
		if(_compStream!=null)
			_compStream.Flush();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if(_compStream==null)
		{
			if(_checkHeader && IsGZipData(buffer, offset, count))
			{
				_compStream = _innerStream;
			}
			else
			{
				_compStream = new Xceed.Compression.Formats.GZipCompressedStream(_innerStream, Xceed.Compression.CompressionLevel.Normal);
			}
		}
		_compStream.Write(buffer, offset, count);
	}
	
	public override int Read(byte[] buffer, int offset, int count)
	{
		throw new InvalidOperationException();
	}

	public override bool CanRead
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return true; }
	}

}
