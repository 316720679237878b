/*
 * Static helpers for the wire format: a 4-byte big-endian integer codec used for frame length
 * prefixes, and gzip compression for byte arrays, with string variants that go through UTF-8 and
 * Base64.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using raksha.io;

namespace com.torvinex.network
{
    public class NetworkUtils
    {
        /// <summary>
        /// Most significant byte first: 300 becomes {0x00, 0x00, 0x01, 0x2C}.
        /// </summary>
        public static byte[] intToByteArray(int len) {
            byte[] data = new byte[4];
            // Big-Endian
            data[0] = (byte) ((len >> 24) & 0xFF);
            data[1] = (byte) ((len >> 16) & 0xFF);
            data[2] = (byte) ((len >> 8) & 0xFF);
            data[3] = (byte) ((len >> 0) & 0xFF);
            return data;
        }

        /// <summary>
        /// Shifts in one byte per step, so it decodes arrays of any length; for 4 bytes it reverses
        /// intToByteArray, and a first byte of 0x80 or more gives a negative result.
        /// </summary>
        public static int byteArrayToInt(byte[] data) {
            // Big-Endian
            int len = 0;
            for (int i=0;i<data.Length;i++) {
                len = (len << 8) + (data[i] & 0xFF);
            }
            return len;
        }

        /// <summary>
        /// UTF-8 encodes, gzips, then Base64-encodes so the result is a plain string;
        /// Decompress(string) undoes the steps in reverse order.
        /// </summary>
        public static string Compress(string value) {
            return Convert.ToBase64String(Compress(System.Text.Encoding.UTF8.GetBytes(value)));
        }

        public static string Decompress(string value) {
            return System.Text.Encoding.UTF8.GetString(Decompress(Convert.FromBase64String(value)));
        }


        /// <summary>
        /// Reads 4096-byte chunks until Read returns 0, letting the memory stream grow, so the
        /// decompressed size need not be known in advance.
        /// </summary>
        public static byte[] Decompress(byte[] gzip) {
            // Create a GZIP stream with decompression mode.
            // ... Then create a buffer and write into while reading from the GZIP stream.
            using (GZipInputStream stream = new GZipInputStream(new MemoryStream(gzip))) {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream()) {
                    int count = 0;
                    do {
                        count = stream.Read(buffer, 0, size);
                        if (count > 0) {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }

        public static byte[] Compress(byte[] raw) {
            using (MemoryStream memory = new MemoryStream()) {
                using (GZipOutputStream gzip = new GZipOutputStream(memory)) {
                    gzip.Write(raw, 0, raw.Length);
                    // Closing writes the remaining compressed data and the gzip trailer before
                    // ToArray; MemoryStream.ToArray still works if the memory stream was closed
                    // along with it.
                    gzip.Close();
                }
                return memory.ToArray();
            }
        }
    }
}
