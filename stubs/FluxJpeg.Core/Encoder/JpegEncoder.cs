// Stand-in for the FJCore JPEG library (FluxJpeg.Core.Encoder), which no registry serves for
// Silverlight: a baseline JFIF encoder after ITU T.81, one sample per pixel for each of Y, Cb and
// Cr, with the quantisation and Huffman tables of Annex K.
using System;
using System.IO;

namespace FluxJpeg.Core.Encoder
{
    public class JpegEncoder
    {
        // Annex K.1 and K.2, in natural (row by row) order.
        private static readonly int[] LuminanceTable =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55,
            14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
            49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
        };
        private static readonly int[] ChrominanceTable =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99,
            24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };
        // The natural position of each zig-zag position.
        private static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
            12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
            58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        };
        // Annex K.3 to K.6: 16 counts of codes by length, then the values. Table 0 and 1 are the
        // luminance DC and AC tables, 2 and 3 the chrominance ones.
        private static readonly byte[][] HuffmanTables =
        {
            new byte[] { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 },
            new byte[]
            {
                0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d,
                0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
                0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
                0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
                0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
                0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
                0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
                0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
                0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
                0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
                0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
                0xf9, 0xfa
            },
            new byte[] { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 },
            new byte[]
            {
                0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77,
                0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
                0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
                0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
                0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
                0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
                0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
                0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
                0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
                0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
                0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
                0xf9, 0xfa
            }
        };

        private Image image;
        private Stream stream;
        // Quantisation tables in zig-zag order: 0 for Y, 1 for Cb and Cr.
        private int[][] quantisation = new int[2][];
        // Huffman code and code length of each value, by table.
        private int[][] codes = new int[4][];
        private int[][] lengths = new int[4][];
        // cosines[u * 8 + x] = C(u) / 2 * cos((2x + 1) u pi / 16), for a separable 8 x 8 DCT.
        private double[] cosines = new double[64];
        private int bitBuffer;
        private int bitCount;

        public JpegEncoder(Image image, int quality, Stream stream)
        {
            this.image = image;
            this.stream = stream;

            // The IJG scaling of the Annex K tables: 50 keeps them, 100 makes them all 1.
            quality = Math.Max(1, Math.Min(100, quality));
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            for (int t = 0; t < 2; t++)
            {
                int[] table = t == 0 ? LuminanceTable : ChrominanceTable;
                quantisation[t] = new int[64];
                for (int k = 0; k < 64; k++)
                {
                    quantisation[t][k] = Math.Max(1, Math.Min(255, (table[ZigZag[k]] * scale + 50) / 100));
                }
            }

            // Annex C: codes of each length count up from the last code of the length before,
            // shifted left by one.
            for (int t = 0; t < 4; t++)
            {
                byte[] table = HuffmanTables[t];
                codes[t] = new int[256];
                lengths[t] = new int[256];
                int code = 0;
                int k = 16;
                for (int length = 1; length <= 16; length++)
                {
                    for (int i = 0; i < table[length - 1]; i++)
                    {
                        codes[t][table[k]] = code++;
                        lengths[t][table[k++]] = length;
                    }
                    code <<= 1;
                }
            }

            for (int u = 0; u < 8; u++)
            {
                for (int x = 0; x < 8; x++)
                {
                    cosines[u * 8 + x] = (u == 0 ? Math.Sqrt(0.5) : 1) / 2 * Math.Cos((2 * x + 1) * u * Math.PI / 16);
                }
            }
        }

        /// <summary>
        /// Encode writes the whole file in one synchronous pass and raises no progress events,
        /// unlike the FJCore encoder, which reports its progress through an EncodeProgressChanged
        /// event while it encodes.
        /// </summary>
        public void Encode()
        {
            int width = image.width;
            int height = image.height;
            WriteMarker(0xD8);

            WriteMarker(0xE0);
            WriteBytes(0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);

            WriteMarker(0xDB);
            WriteBytes(0, 132);
            for (int t = 0; t < 2; t++)
            {
                stream.WriteByte((byte)t);
                foreach (int q in quantisation[t])
                {
                    stream.WriteByte((byte)q);
                }
            }

            WriteMarker(0xC0);
            WriteBytes(0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3,
                1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1);

            WriteMarker(0xC4);
            int length = 2;
            foreach (byte[] table in HuffmanTables)
            {
                length += 1 + table.Length;
            }
            WriteBytes((byte)(length >> 8), (byte)length);
            byte[] classes = { 0x00, 0x10, 0x01, 0x11 };
            for (int t = 0; t < 4; t++)
            {
                stream.WriteByte(classes[t]);
                stream.Write(HuffmanTables[t], 0, HuffmanTables[t].Length);
            }

            WriteMarker(0xDA);
            WriteBytes(0, 12, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0);

            // Each MCU is one 8 x 8 block of Y, Cb and Cr; blocks past the right or bottom edge
            // repeat the last column and row.
            byte[][,] planes = image.planes;
            double[][] blocks = { new double[64], new double[64], new double[64] };
            int[] previousDC = new int[3];
            for (int by = 0; by < height; by += 8)
            {
                for (int bx = 0; bx < width; bx += 8)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        int x = Math.Min(bx + i % 8, width - 1);
                        int y = Math.Min(by + i / 8, height - 1);
                        double r = planes[0][x, y];
                        double g = planes[1][x, y];
                        double b = planes[2][x, y];
                        blocks[0][i] = 0.299 * r + 0.587 * g + 0.114 * b - 128;
                        blocks[1][i] = -0.168736 * r - 0.331264 * g + 0.5 * b;
                        blocks[2][i] = 0.5 * r - 0.418688 * g - 0.081312 * b;
                    }
                    for (int c = 0; c < 3; c++)
                    {
                        previousDC[c] = EncodeBlock(blocks[c], c == 0 ? 0 : 1, previousDC[c]);
                    }
                }
            }

            // The last byte is filled with 1 bits.
            if (bitCount > 0)
            {
                WriteBits((1 << (8 - bitCount)) - 1, 8 - bitCount);
            }
            WriteMarker(0xD9);
            stream.Flush();
        }

        // Transforms, quantises and Huffman codes one block; returns its DC value for the next.
        private int EncodeBlock(double[] block, int table, int previousDC)
        {
            double[] rows = new double[64];
            for (int y = 0; y < 8; y++)
            {
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int x = 0; x < 8; x++)
                    {
                        sum += cosines[u * 8 + x] * block[y * 8 + x];
                    }
                    rows[y * 8 + u] = sum;
                }
            }

            int[] coefficients = new int[64];
            for (int k = 0; k < 64; k++)
            {
                int v = ZigZag[k] / 8;
                int u = ZigZag[k] % 8;
                double sum = 0;
                for (int y = 0; y < 8; y++)
                {
                    sum += cosines[v * 8 + y] * rows[y * 8 + u];
                }
                coefficients[k] = (int)Math.Round(sum / quantisation[table][k]);
            }

            int dc = table * 2;
            int ac = dc + 1;
            WriteValue(dc, 0, coefficients[0] - previousDC);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                if (coefficients[k] == 0)
                {
                    run++;
                    continue;
                }
                for (; run > 15; run -= 16)
                {
                    WriteBits(codes[ac][0xF0], lengths[ac][0xF0]);
                }
                WriteValue(ac, run, coefficients[k]);
                run = 0;
            }
            if (run > 0)
            {
                WriteBits(codes[ac][0x00], lengths[ac][0x00]);
            }
            return coefficients[0];
        }

        // Writes the code of (run, size of value), then the value in that many bits, a negative
        // one as value - 1 in its low bits.
        private void WriteValue(int table, int run, int value)
        {
            int magnitude = Math.Abs(value);
            int size = 0;
            for (; magnitude > 0; magnitude >>= 1)
            {
                size++;
            }
            int symbol = (run << 4) | size;
            WriteBits(codes[table][symbol], lengths[table][symbol]);
            WriteBits(value < 0 ? value - 1 : value, size);
        }

        // Appends bits to the entropy-coded data, stuffing a 0 after each 0xFF byte.
        private void WriteBits(int bits, int count)
        {
            bitBuffer = (bitBuffer << count) | (bits & ((1 << count) - 1));
            bitCount += count;
            while (bitCount >= 8)
            {
                bitCount -= 8;
                int b = (bitBuffer >> bitCount) & 0xFF;
                stream.WriteByte((byte)b);
                if (b == 0xFF)
                {
                    stream.WriteByte(0);
                }
            }
            bitBuffer &= (1 << bitCount) - 1;
        }

        private void WriteMarker(byte marker)
        {
            WriteBytes(0xFF, marker);
        }

        private void WriteBytes(params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
