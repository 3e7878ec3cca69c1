using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Prancheta.Notch {
    // Uma imagem em memória: largura, altura e os pixels em BGRA, linha a linha, sem sobra.
    internal class Imagem {
        public int L, A;
        public byte[] Bgra;
    }

    // Os bytes da capa (PNG, JPEG...) decodificados pelo System.Drawing.
    internal static class CapaGdi {
        public static Imagem Decodificar(byte[] bytes) {
            using (var ms = new MemoryStream(bytes))
            using (var original = new Bitmap(ms))
            using (var bmp = original.Clone(new Rectangle(0, 0, original.Width, original.Height), PixelFormat.Format32bppArgb)) {
                var img = new Imagem { L = bmp.Width, A = bmp.Height, Bgra = new byte[bmp.Width * bmp.Height * 4] };
                BitmapData dados = bmp.LockBits(new Rectangle(0, 0, img.L, img.A), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try {
                    for (int y = 0; y < img.A; y++)
                        Marshal.Copy(IntPtr.Add(dados.Scan0, y * dados.Stride), img.Bgra, y * img.L * 4, img.L * 4);
                } finally { bmp.UnlockBits(dados); }
                return img;
            }
        }
    }

    internal static class Capa {
        public static string ParaDataUrl(Imagem img) {
            if (img == null) return null;
            return "data:image/png;base64," + Convert.ToBase64String(Png.Codificar(img));
        }
    }
}
