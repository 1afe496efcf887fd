using System;
using System.IO;

/// <summary>
/// A <see cref="System.IO.Stream"/> decorator that decompress the read data from GZIP format.
/// </summary>
internal class GZipDecompressStream : GZipStreamBase
{
    /// <summary>
    /// The decompressor is created eagerly, so every call forwards to it and it is never null.
    /// </summary>
    Xceed.Compression.Formats.GZipCompressedStream _GZipStream;

    public GZipDecompressStream(Stream inner)
    {
        if (inner == null)
            throw new ArgumentNullException("inner");

        _GZipStream = new Xceed.Compression.Formats.GZipCompressedStream(inner);
    }

    /// <summary>
    /// Stop read, and discard all buffered data in the inner stream reader.
    /// </summary>
    public override void Close()
    {
        // Closing the decompressor may discard unread data and close the inner stream.
        _GZipStream.Close();
    }

    public override void Flush()
    {
        _GZipStream.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return _GZipStream.Read(buffer, offset, count);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // The stream is read-only; callers should check CanWrite.
        throw new InvalidOperationException();
    }

    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

}
