/*
 * Checks the Compression helpers: strings round-trip through a Base64 form, including non-ASCII
 * text, and the empty string maps to itself. Streams round-trip, a leading byte order mark is
 * dropped, and the byte-array overload reads gzip data that follows a four-byte header.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LanlaNex.Designer.Shared.Compression;
using Xunit;

namespace LanlaNex.Designer.Tests
{
  public class CompressionTests
  {
    [Fact]
    public void TextRoundTripsThroughBase64()
    {
      string text = "Grüße, 世界: some text";
      string compressed = Compression.Compress(text);

      Assert.NotEmpty(Convert.FromBase64String(compressed));
      Assert.Equal(text, Compression.Decompress(compressed));
      Assert.Equal("", Compression.Compress(""));
      Assert.Equal("", Compression.Decompress(""));
    }

    [Fact]
    public void DecompressDropsLeadingByteOrderMark()
    {
      MemoryStream gzipped = new MemoryStream();
      Compression.Compress(new MemoryStream(Encoding.UTF8.GetBytes("\uFEFFtext")), gzipped);
      // Four bytes are put ahead of the gzip data because the byte-array Decompress expects them
      // there.
      byte[] withHeader = new byte[4].Concat(gzipped.ToArray()).ToArray();

      Assert.Equal("text", Compression.Decompress(withHeader));
    }

    [Fact]
    public void StreamsRoundTrip()
    {
      // longer than one copy buffer
      byte[] original = Encoding.UTF8.GetBytes(string.Join(",", Enumerable.Range(0, 2000)));
      MemoryStream compressed = new MemoryStream();
      Compression.Compress(new MemoryStream(original), compressed);

      MemoryStream decompressed = new MemoryStream();
      Compression.Decompress(compressed, decompressed);
      Assert.Equal(original, decompressed.ToArray());
      // The same stream is decompressed twice after Compress left it at its end, so both passes
      // succeed only if each call reads from the start.
      Assert.Equal(original, Compression.Decompress(compressed));
    }
  }
}
