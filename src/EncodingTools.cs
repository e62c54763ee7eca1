using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Valsalor.Library.Tools
{
    /// <summary>
    /// Guesses a text encoding from a byte-order mark, or otherwise from counts of common non-ASCII
    /// byte patterns.
    /// </summary>
    public class EncodingTools
    {
        public static Encoding DetectEncoding(string filePath)
        {
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return DetectEncoding(file);
            }
        }

        public static Encoding DetectEncoding(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return DetectEncoding(stream);
            }
        }

        /// <summary>
        /// Seekable inputs shorter than 4 bytes, null streams and read failures all give
        /// Encoding.Default. A seekable stream gets its position restored, so callers can read from
        /// the start afterwards.
        /// </summary>
        public static Encoding DetectEncoding(Stream stream)
        {
            if (stream == null || (stream.CanSeek && stream.Length < 4))
            {
                return Encoding.Default;
            }

            long? startPosition = null;

            if (stream.CanSeek)
            {
                startPosition = stream.Position;
            }

            try
            {
                return DetectEncodingImpl(stream);
            }
            catch (Exception)
            {
                return Encoding.Default;
            }
            finally
            {
                if (startPosition != null)
                {
                    stream.Position = startPosition.Value;
                }
            }
        }

        private static Encoding DetectEncodingImpl(Stream stream)
        {
            // STEP 1: check for Unicode encoding formats (encoding preamble characters)
            // --> if found (and encoding supported), return this encoding.
            var bytesArray = new byte[4];
            // The return value is not checked; the length check in DetectEncoding makes a short
            // read here unlikely but does not exclude it for non-file streams.
            stream.Read(bytesArray, 0, 4);

            if (bytesArray[0] == 0x2b && bytesArray[1] == 0x2f && bytesArray[2] == 0x76) { return Encoding.UTF7; }
            if (bytesArray[0] == 0xef && bytesArray[1] == 0xbb && bytesArray[2] == 0xbf) { return Encoding.UTF8; }
            if (bytesArray[0] == 0xff && bytesArray[1] == 0xfe) { return Encoding.Unicode; }                                                                  //UTF-16LE
            if (bytesArray[0] == 0xfe && bytesArray[1] == 0xff) { return Encoding.BigEndianUnicode; }                                                                     //UTF-16BE
            // The UTF-16LE test above also matches the first two bytes of a UTF-32LE mark, so such
            // input is reported as Encoding.Unicode.
            if (bytesArray[0] == 0 && bytesArray[1] == 0 && bytesArray[2] == 0xfe && bytesArray[3] == 0xff) { return new UTF32Encoding(true, true); }

            // STEP 2: if no Unicode encoding format found, work through supported encodings with byte patterns, and find match by appearance of 
            //         known characters as per supported encoding. (cannot use raw sequences)
            //         look for encodings with character codes 130-250

            int bytesRead;

            var utf8Enc = new UTF8Encoding(false);

            var iso8 = Encoding.GetEncoding("iso-8859-1");
            // Two-byte UTF-8 forms of code points 130 to 249; a hit on an adjacent byte pair
            // counts as UTF-8 evidence.
            byte[][] utf8Latin1Chars = Enumerable.Range(130, 120).Select(x=>(char)x).Select(x=>utf8Enc.GetBytes(new[] {x})).ToArray();

            var cp850 = Encoding.GetEncoding(850);

            // LATIN-1 : ä, ü, ö, ß, Ä Ö Ü
            var bytesLatin1 = iso8.GetBytes("äöüÄÖÜß");

            //CP850 : ä, ü, ö, ß, Ä Ö Ü
            var bytesCp850 = cp850.GetBytes("äöüÄÖÜß");


            // Encoding.Default starts at 1 so it wins when no pattern is found. On a tie between
            // the other scores the winner depends on dictionary enumeration order, because the
            // ordering is stable.
            var detections = new Dictionary<Encoding, int>
            {
                { utf8Enc, 0 },
                { iso8, 0 },
                { cp850, 0 },
                { Encoding.Default, 1 }
            };

            var buffer = new byte[1024 * 4];

            // The four bytes already read for the BOM check go at the front of the buffer, so at
            // most 4 KB in total is scanned.
            for (int i = 0; i < bytesArray.Length; i++)
            {
                buffer[i] = bytesArray[i];
            }

            // When nothing follows the first 4 bytes, no scoring happens and the default wins.
            if ((bytesRead = stream.Read(buffer, bytesArray.Length, buffer.Length - bytesArray.Length)) > 0)
            {
                bytesRead += bytesArray.Length;

                // Stops one short of the end because every step also reads the following byte.
                for (int i = 0; i < bytesRead - 1; i++)
                {
                    byte c1 = buffer[i];
                    byte c2 = buffer[i + 1];

                    //utf8
                    if (utf8Latin1Chars.Any(x => x[0] == c1 && x[1] == c2))
                    {
                        detections[utf8Enc]++;
                    }

                    //iso8 with better known chars: ä,ü,ö,Ä, Ü, Ö, ß
                    if (bytesLatin1.Any(x => x == c1))
                    {
                        detections[iso8]++;
                    }

                    //cp850 with better known chars: ä,ü,ö,Ä, Ü, Ö, ß
                    if (bytesCp850.Any(x => x == c1))
                    {
                        detections[cp850]++;
                    }
                }
            }
            
            var bestMatch = detections.OrderByDescending(x => x.Value).First();

            return bestMatch.Key;
        }
    }
}
