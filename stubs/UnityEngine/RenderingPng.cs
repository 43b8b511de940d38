// Stand-in for the PNG decoding inside Unity's Texture2D.LoadImage: reads the chunks, inflates the
// IDAT stream with System.IO.Compression, undoes the row filters and turns the samples into colours.
// Not interlaced; grey and palette at 1, 2, 4 or 8 bits, the other colour types at 8 or 16 bits;
// tRNS transparency is honoured. CRCs are not checked.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class PngDecoder
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>The image's pixels bottom row first, as Unity keeps them, or null when the bytes do not decode.</summary>
        internal static Color[] Decode(byte[] png, out int width, out int height)
        {
            width = height = 0;
            if (png == null || png.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (png[i] != Signature[i]) return null;
            int depth = 0, type = -1, interlace = 0; byte[] palette = null, alpha = null; var idat = new MemoryStream();
            for (int at = 8; at + 8 <= png.Length; )
            {
                int length = BigEndian(png, at), data = at + 8; string chunk = Encoding.ASCII.GetString(png, at + 4, 4);
                if (length < 0 || data + length > png.Length) return null;
                if (chunk == "IHDR" && length >= 13) { width = BigEndian(png, data); height = BigEndian(png, data + 4); depth = png[data + 8]; type = png[data + 9]; interlace = png[data + 12]; }
                else if (chunk == "PLTE") palette = Slice(png, data, length);
                else if (chunk == "tRNS") alpha = Slice(png, data, length);
                else if (chunk == "IDAT") idat.Write(png, data, length);
                else if (chunk == "IEND") break;
                at = data + length + 4;
            }
            int channels = type == 0 || type == 3 ? 1 : type == 2 ? 3 : type == 4 ? 2 : type == 6 ? 4 : 0;
            bool depthOk = depth == 8 || depth == 16 && type != 3 || (depth == 1 || depth == 2 || depth == 4) && (type == 0 || type == 3);
            // An Adam7-interlaced image gives null here, unlike Unity's Texture2D.LoadImage, which
            // decodes interlaced PNGs.
            if (width <= 0 || height <= 0 || channels == 0 || !depthOk || interlace != 0 || idat.Length < 3 || type == 3 && palette == null) return null;
            int bits = channels * depth, stride = (width * bits + 7) / 8, step = Math.Max(1, bits / 8);
            var raw = new byte[(stride + 1) * (long)height];
            try
            {
                // The zlib stream's two header bytes are skipped; DeflateStream reads the rest.
                using (var inflate = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
                    for (int read = 0, n; read < raw.Length; read += n)
                        if ((n = inflate.Read(raw, read, raw.Length - read)) == 0) return null;
            }
            catch (InvalidDataException) { return null; }
            var row = new byte[stride]; var previous = new byte[stride]; var pixels = new Color[width * height];
            int max = (1 << depth) - 1;
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                if (filter > 4) return null;
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= step ? row[i - step] : 0, b = previous[i], c = i >= step ? previous[i - step] : 0;
                    row[i] = (byte)(row[i] + (filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0));
                }
                for (int x = 0; x < width; x++)
                {
                    int s = x * channels; Color color;
                    if (type == 3)
                    {
                        int k = Sample(row, s, depth);
                        color = 3 * k + 2 < palette.Length ? new Color(palette[3 * k] / 255f, palette[3 * k + 1] / 255f, palette[3 * k + 2] / 255f, alpha != null && k < alpha.Length ? alpha[k] / 255f : 1) : Color.black;
                    }
                    else
                    {
                        int r = Sample(row, s, depth), g = channels >= 3 ? Sample(row, s + 1, depth) : r, b = channels >= 3 ? Sample(row, s + 2, depth) : r;
                        int a = channels == 2 ? Sample(row, s + 1, depth) : channels == 4 ? Sample(row, s + 3, depth) : max;
                        // A tRNS chunk on grey or RGB names the one colour that is transparent.
                        if (alpha != null && (type == 0 && alpha.Length >= 2 && r == Key(alpha, 0) || type == 2 && alpha.Length >= 6 && r == Key(alpha, 0) && g == Key(alpha, 2) && b == Key(alpha, 4))) a = 0;
                        color = new Color(r / (float)max, g / (float)max, b / (float)max, a / (float)max);
                    }
                    pixels[(height - 1 - y) * width + x] = color;
                }
                var swap = previous; previous = row; row = swap;
            }
            return pixels;
        }
        /// <summary>The index-th sample of a row at the given bit depth.</summary>
        static int Sample(byte[] row, int index, int depth)
        {
            if (depth == 8) return row[index];
            if (depth == 16) return row[2 * index] << 8 | row[2 * index + 1];
            int bit = index * depth;
            return row[bit >> 3] >> (8 - depth - (bit & 7)) & (1 << depth) - 1;
        }
        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        static int Key(byte[] t, int at) { return t[at] << 8 | t[at + 1]; }
        static int BigEndian(byte[] b, int at) { return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]; }
        static byte[] Slice(byte[] b, int at, int length) { var r = new byte[length]; Array.Copy(b, at, r, 0, length); return r; }
    }
}
