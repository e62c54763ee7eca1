/*
 * Checks EncodingTools.DetectEncoding on a file, on raw bytes and on streams. A byte order mark
 * decides the result outright. Without one, the non-ASCII bytes of a German sentence must lead
 * back to the code page it was written in. Input that gives no clue yields Encoding.Default.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Valsalor.Library.Tools;
using Xunit;

namespace Valsalor.Library.Tools.Tests
{
    public class EncodingToolsTests
    {
        /// <summary>
        /// Umlauts and ß are the only non-ASCII characters, so only they make the bytes differ
        /// between the encodings used below.
        /// </summary>
        private const string German = "Grüße aus Köln: schöne Äpfel, Übergrößen und Öl für Bär und Bäume.";

        [Fact]
        public void DetectsTheEncodingOfAFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, German, Encoding.GetEncoding("iso-8859-1"));
            try
            {
                // 28591 is the code page of iso-8859-1, the encoding the file was written in.
                Assert.Equal(28591, EncodingTools.DetectEncoding(path).CodePage);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The rows start with the byte order marks of UTF-7, UTF-8, UTF-16 little and big endian,
        /// and UTF-32 big endian, each paired with its code page.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x2b, 0x2f, 0x76, 0x38 }, 65000)]
        [InlineData(new byte[] { 0xef, 0xbb, 0xbf, 0x41 }, 65001)]
        [InlineData(new byte[] { 0xff, 0xfe, 0x41, 0x00 }, 1200)]
        [InlineData(new byte[] { 0xfe, 0xff, 0x00, 0x41 }, 1201)]
        [InlineData(new byte[] { 0x00, 0x00, 0xfe, 0xff }, 12001)]
        public void ByteOrderMarksDecide(byte[] bytes, int codePage)
        {
            Assert.Equal(codePage, EncodingTools.DetectEncoding(bytes).CodePage);
        }

        [Fact]
        public void GermanTextIsScoredByItsBytes()
        {
            // With no byte order mark, the UTF-8 and code page 850 bytes must be told apart by
            // their content alone.
            Assert.Equal(65001, EncodingTools.DetectEncoding(new UTF8Encoding(false).GetBytes(German)).CodePage);
            Assert.Equal(850, EncodingTools.DetectEncoding(Encoding.GetEncoding(850).GetBytes(German)).CodePage);
            // Pure ASCII and a bare UTF-8 mark with nothing after it both return the very
            // Encoding.Default instance.
            Assert.Same(Encoding.Default, EncodingTools.DetectEncoding(Encoding.ASCII.GetBytes("plain text only")));
            Assert.Same(Encoding.Default, EncodingTools.DetectEncoding(new byte[] { 0xef, 0xbb, 0xbf }));
        }

        [Fact]
        public void StreamsAreReadAndSeekableOnesKeepTheirPosition()
        {
            using (var stream = new MemoryStream())
            {
                byte[] bytes = Encoding.BigEndianUnicode.GetPreamble();
                stream.Write(bytes, 0, bytes.Length);
                bytes = Encoding.BigEndianUnicode.GetBytes(German);
                stream.Write(bytes, 0, bytes.Length);
                stream.Position = 0;
                // A seekable stream is read for detection and then put back at the position where
                // it started.
                Assert.Same(Encoding.BigEndianUnicode, EncodingTools.DetectEncoding(stream));
                Assert.Equal(0, stream.Position);
            }
            using (var packed = new MemoryStream())
            {
                using (var gzip = new GZipStream(packed, CompressionMode.Compress, true))
                {
                    // The string starts with U+FEFF, so its UTF-8 bytes begin with the byte order
                    // mark.
                    byte[] bytes = Encoding.UTF8.GetBytes("\uFEFF" + German);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                packed.Position = 0;
                // A decompressing GZipStream cannot seek, so detection must work on data it cannot
                // rewind.
                using (var unseekable = new GZipStream(packed, CompressionMode.Decompress))
                {
                    Assert.Same(Encoding.UTF8, EncodingTools.DetectEncoding(unseekable));
                }
            }
        }
    }
}
