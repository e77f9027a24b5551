using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;

namespace LanlaNex.Designer.Shared.Compression
{
  public static class Compression
  {
    #region " Constants & Variables "

    /// <summary>
    /// Buffer size for the copy loops only; any positive size gives the same output.
    /// </summary>
    private const int BUFFER_SIZE = 1028;
    private static readonly string ByteOrderMarkUtf8 = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());

    #endregion

    #region " Compress Methods "

    /// <summary>
    /// Compress the specified string.
    /// </summary>
    /// <param name="uncompressed">The uncompressed string.</param>
    /// <returns>A copmressed string.</returns>
    public static string Compress(string uncompressed)
    {
      // The check runs only in Debug builds; a null input throws in release.
      Debug.Assert(null != uncompressed, "Uncompressed string cannot be null.");

      // if we aren't going to compress anything then don't bother to bother.
      if (uncompressed == string.Empty)
        return uncompressed;

      // get the byte representation of the uncompressed string.
      byte[] uncompressedBytes = Encoding.UTF8.GetBytes(uncompressed);

      // prepare to compress and store the compressed bytes, create memory stream to use.
      using (MemoryStream ms = new MemoryStream(uncompressed.Length / 2))
      {
        // compress the bytes.
        using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
        {
          zip.Write(uncompressedBytes, 0, uncompressedBytes.Length);
        }

        // get compressed bytes from memory stream.
        byte[] compressedBytes = ms.ToArray();

        // create byte array to hold a 4-byte header and the compressed bytes.
        byte[] bytes = new byte[compressedBytes.Length + 4];

        // do copying into new byte array.
        Buffer.BlockCopy(BitConverter.GetBytes(0), 0, bytes, 0, 4);
        Buffer.BlockCopy(compressedBytes, 0, bytes, 4, compressedBytes.Length);

        // convert the new byte array to a base64-encoded string
        string compressed = Convert.ToBase64String(bytes);
        Debug.Assert(null != compressed, "Compressed string cannot be null.");
        return compressed;
      }
    }

    /// <summary>
    /// Compress the specified stream.
    /// </summary>
    /// <param name="uncompressed">The uncompressed stream.</param>
    /// <param name="compressed">The compressed stream.</param>
    public static void Compress(Stream uncompressed, MemoryStream compressed)
    {
      Debug.Assert(null != uncompressed, "Uncompressed stream cannot be null.");
      Debug.Assert(null != compressed, "Compressed stream cannot be null.");

      // seek to begining of both streams.
      uncompressed.Position = 0;
      // Writing starts at position 0, overwriting any existing bytes of the target stream without
      // truncating it.
      compressed.Position = 0;

      // compress the input stream bytes 
      using (GZipStream zip = new GZipStream(compressed, CompressionMode.Compress, true))
      {
        // get buffer
        byte[] buffer = new byte[BUFFER_SIZE];

        while (true)
        {
          int size = uncompressed.Read(buffer, 0, buffer.Length);
          if (size <= 0)
            break;
          zip.Write(buffer, 0, size);
        }
      }
    }

    #endregion

    #region " Decompress Methods "

    /// <summary>
    /// Decompress the specified string.
    /// </summary>
    /// <param name="compressed">The compressed string to decompress.</param>
    public static string Decompress(string compressed)
    {
      Debug.Assert(null != compressed, "Compressed string cannot be null.");

      // an empty string was never compressed.
      if (compressed == string.Empty)
        return compressed;

      byte[] compressedBytes = Convert.FromBase64String(compressed);
      return Decompress(compressedBytes);
    }

    /// <summary>
    /// Decompress the specified byte array.
    /// </summary>
    /// <param name="compressed">The compressed byte array.</param>
    /// <returns>An decompressed string.</returns>
    public static string Decompress(byte[] compressed)
    {
      Debug.Assert(null != compressed, "Compressed byte array cannot be null.");

      // prepare to decompress and to store the decompressed bytes, create memory stream to use.
      using (MemoryStream ms = new MemoryStream(compressed.Length * 2))
      {
        // Fewer than four bytes gives a negative count and throws; the header content itself is
        // never checked.
        ms.Write(compressed, 4, compressed.Length - 4);

        // decompressed the bytes stored in the memory streams buffer.
        byte[] bytes = Decompress(ms);

        // append decompressed bytes to a string builder
        StringBuilder sb = new StringBuilder(Encoding.UTF8.GetString(bytes));

        // examine the first character an remove it if is the UTF-8 BOM
        // the UTF-8 BOM *should* occur only at the head of the text file, but if the string is part of a
        // merge or consolidated string there could be more than one BOM in the string.
        char firstChar = sb[0];
        if (firstChar.ToString() == ByteOrderMarkUtf8)
          sb.Remove(0, 1);

        // translate the string builder back into a string
        return sb.ToString();
      }
    }

    /// <summary>
    /// Decompress the specified stream.
    /// </summary>
    /// <param name="compressed">The compressed stream.</param>
    /// <param name="uncompressed">The uncompressed stream.</param>
    public static void Decompress(Stream compressed, Stream uncompressed)
    {
      Debug.Assert(null != compressed, "Compressed stream cannot be null.");
      Debug.Assert(null != uncompressed, "Uncompressed stream cannot be null.");

      // seek to begining of the compressed stream
      compressed.Position = 0;
      // Output starts at position 0 of the target stream, overwriting rather than appending.
      uncompressed.Position = 0;

      using (GZipStream zip = new GZipStream(compressed, CompressionMode.Decompress, true))
      {
        // get buffer
        byte[] buffer = new byte[BUFFER_SIZE];

        while (true)
        {
          int size = zip.Read(buffer, 0, buffer.Length);
          if (size <= 0)
            break;
          uncompressed.Write(buffer, 0, size);
        }
      }
    }

    /// <summary>
    /// Decompress the specified byte array.
    /// </summary>
    /// <param name="compressed">The memory stream to decompress.</param>
    public static byte[] Decompress(MemoryStream compressed)
    {
      Debug.Assert(null != compressed, "Compressed stream cannot be null.");

      // seek to begining of the compressed stream
      compressed.Position = 0;

      // now decompress the stream
      using (MemoryStream stream = new MemoryStream())
      {
        Decompress(compressed, stream);
        // seek to begining of the source string
        stream.Position = 0;

        byte[] decompressed = new byte[stream.Length];
        // The cast assumes the output is under 2 GB.
        stream.Read(decompressed, 0, (int)stream.Length);

        Debug.Assert(null != decompressed, "Return value cannot be null.");
        return decompressed;
      }
    }

    #endregion
  }
}
