/*
 * Encodes an Imagem of L by A pixels, stored row-major as four Bgra bytes per pixel, into a
 * complete PNG byte array. Codificar reorders each pixel to RGBA, puts filter byte 0 in front of
 * every row, and wraps the result in a zlib stream. That stream is built from a raw DeflateStream
 * plus a hand-written header and Adler-32 trailer. Pedaco then writes the IHDR, IDAT and IEND
 * chunks, each followed by its CRC-32 from a table built on first use.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Prancheta.Notch {
    // Codifica a imagem (BGRA) num PNG RGBA de 8 bits por canal, montando os pedaços e o zlib à mão.
    internal static class Png {
        private static uint[] tabela;

        public static byte[] Codificar(Imagem img) {
            // Cada linha da saída vai precedida pelo byte de filtro (0 = sem filtro).
            byte[] brutos = new byte[(img.L * 4 + 1) * img.A];
            // brutos holds (L*4+1)*A bytes; a 2×3 image gives (2*4+1)*3 = 27.
            int w = 0;
            for (int y = 0; y < img.A; y++) {
                brutos[w++] = 0;
                for (int x = 0; x < img.L; x++) {
                    int s = (y * img.L + x) * 4;
                    // Swaps BGRA to RGBA: source byte 2 (red) goes first and alpha stays last.
                    brutos[w++] = img.Bgra[s + 2];
                    brutos[w++] = img.Bgra[s + 1];
                    brutos[w++] = img.Bgra[s + 0];
                    brutos[w++] = img.Bgra[s + 3];
                }
            }

            MemoryStream fluxo = new MemoryStream();
            // DeflateStream writes bare deflate data, so the zlib header is written here by hand.
            // The Adler-32 of the uncompressed rows goes after the data, big-endian.
            fluxo.WriteByte(0x78);
            fluxo.WriteByte(0x9C);
            // leaveOpen is true, so disposing the compressor flushes its last block without
            // closing fluxo, which still receives the checksum.
            using (DeflateStream comp = new DeflateStream(fluxo, CompressionMode.Compress, true)) {
                comp.Write(brutos, 0, brutos.Length);
            }
            uint ck = Adler32(brutos);
            fluxo.WriteByte((byte)(ck >> 24));
            fluxo.WriteByte((byte)(ck >> 16));
            fluxo.WriteByte((byte)(ck >> 8));
            fluxo.WriteByte((byte)ck);

            MemoryStream saida = new MemoryStream();
            saida.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

            byte[] cab = new byte[13];
            Be(cab, 0, (uint)img.L);
            Be(cab, 4, (uint)img.A);
            cab[8] = 8;  // bits por canal
            cab[9] = 6;  // RGBA
            // Compression, filter and interlace methods are all 0.
            cab[10] = 0; cab[11] = 0; cab[12] = 0;
            Pedaco(saida, "IHDR", cab);
            Pedaco(saida, "IDAT", fluxo.ToArray());
            Pedaco(saida, "IEND", new byte[0]);
            return saida.ToArray();
        }

        /// <summary>
        /// Writes v big-endian at b[o..o+3], the byte order PNG uses for sizes, lengths and
        /// checksums.
        /// </summary>
        private static void Be(byte[] b, int o, uint v) {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        private static void Pedaco(Stream s, string tipo, byte[] dados) {
            byte[] nome = Encoding.ASCII.GetBytes(tipo);
            byte[] tam = new byte[4];
            Be(tam, 0, (uint)dados.Length);
            s.Write(tam, 0, 4);
            s.Write(nome, 0, 4);
            s.Write(dados, 0, dados.Length);
            // The CRC covers the chunk type and its data but not the length field; it starts at
            // all ones and is inverted at the end, as standard CRC-32 requires.
            uint ck = Crc(Crc(0xFFFFFFFF, nome), dados) ^ 0xFFFFFFFF;
            byte[] csb = new byte[4];
            Be(csb, 0, ck);
            s.Write(csb, 0, 4);
        }

        private static uint Crc(uint crc, byte[] b) {
            if (tabela == null) {
                uint[] t = new uint[256];
                for (uint i = 0; i < 256; i++) {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                tabela = t;
            }
            foreach (byte v in b) crc = tabela[(crc ^ v) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static uint Adler32(byte[] b) {
            uint a = 1, c = 0;
            // Both sums are kept modulo 65521; empty input returns 1.
            foreach (byte v in b) { a = (a + v) % 65521; c = (c + a) % 65521; }
            return (c << 16) | a;
        }
    }
}
