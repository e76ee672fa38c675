// Stand-in for Unity's Screen and ScreenCapture; written for this project.
// The stand-in has a fixed 1920x1080 screen on which nothing is drawn, so a screenshot is a blank
// (opaque black) PNG of that size.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes the screen as a PNG to filename (relative paths from the working directory). Unity
        /// writes at the end of the frame; here it is written at once. The folder must exist.</summary>
        public static void CaptureScreenshot(string filename)
        {
            if (string.IsNullOrEmpty(filename)) throw new ArgumentException("filename is empty");
            File.WriteAllBytes(filename, Png.Blank(Screen.width, Screen.height));
        }
    }

    /// <summary>Minimal PNG encoder: 8-bit RGB, no filtering, one IDAT chunk.</summary>
    internal static class Png
    {
        private static readonly uint[] CrcTable = MakeCrcTable();

        internal static byte[] Blank(int width, int height)
        {
            // Each scanline is a filter byte (0 = none) followed by width RGB triples, all zero (black).
            byte[] raw = new byte[(width * 3 + 1) * height];
            byte[] compressed;
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }
            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                byte[] ihdr = new byte[13];
                BigEndian(ihdr, 0, (uint)width);
                BigEndian(ihdr, 4, (uint)height);
                ihdr[8] = 8;  // bit depth
                ihdr[9] = 2;  // colour type: truecolour RGB
                ihdr[10] = 0; // deflate
                ihdr[11] = 0; // adaptive filtering
                ihdr[12] = 0; // no interlace
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            // The CRC covers the chunk type and data, not the length.
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = CrcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            byte[] tail = new byte[4];
            BigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static uint[] MakeCrcTable()
        {
            // CRC-32 as the PNG specification defines it (reflected polynomial 0xEDB88320).
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
    }
}
