// Substituto do kit de imagem ImagXpress 8 (nenhum registro o serve): só os membros que o
// programa chama, fazendo o trabalho de verdade sobre System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace PegasusImaging.WinForms.ImagXpress8
{
    public enum ImageXFormat { Gif }
    public enum ContrastMethod { Preserving }
    public enum ResizeType { Stretch }
    public enum DeskewType { Bilinear }
    public enum PaletteType { Optimized }
    public enum DitherType { None }

    public class ImagXpress : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SaveOptions
    {
        public ImageXFormat Format { get; set; }
    }

    public class ImageXData
    {
        internal Bitmap Bitmap;

        public int Width { get { return Bitmap.Width; } }
        public int Height { get { return Bitmap.Height; } }
    }

    public class ImageX : IDisposable
    {
        readonly ImageXData _data = new ImageXData();

        ImageX(Bitmap bitmap)
        {
            // Cópia em 32 bits, para que os pixels possam ser editados e o arquivo fique livre.
            _data.Bitmap = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(_data.Bitmap))
                g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
        }

        public ImageXData ImageXData { get { return _data; } }

        internal Bitmap Bitmap
        {
            get { return _data.Bitmap; }
            set { _data.Bitmap.Dispose(); _data.Bitmap = value; }
        }

        public static ImageX FromFile(string fileName)
        {
            using (Bitmap b = new Bitmap(fileName))
                return new ImageX(b);
        }

        /// <summary>
        /// Toma a página que o scanner entregou com esse handle.
        /// </summary>
        public static ImageX FromHdib(IntPtr hDib)
        {
            using (Bitmap b = PegasusImaging.WinForms.TwainPro4.Paginas.Tomar(hDib.ToInt32()))
                return new ImageX(b);
        }

        public ImageX Copy()
        {
            return new ImageX(Bitmap);
        }

        public void Save(string fileName, SaveOptions options)
        {
            Bitmap.Save(fileName, (ImageFormat)typeof(ImageFormat).GetProperty(options.Format.ToString()).GetValue(null, null));
        }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    /// <summary>
    /// Edita a imagem que recebeu, no lugar.
    /// </summary>
    public class Processor : IDisposable
    {
        readonly ImageX _image;

        public Processor(ImageX image)
        {
            _image = image;
        }

        public ContrastMethod ContrastMethod { get; set; }

        /// <summary>
        /// Afasta cada canal do cinza médio em n por cento.
        /// </summary>
        public void Contrast(int n)
        {
            MudarCanais(v => (v - 128) * (100 + n) / 100 + 128);
        }

        /// <summary>
        /// Clareia cada canal em n por cento da escala.
        /// </summary>
        public void Brightness(int n)
        {
            MudarCanais(v => v + n * 255 / 100);
        }

        public void Resize(Size size, ResizeType type)
        {
            Bitmap novo = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(novo))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_image.Bitmap, 0, 0, size.Width, size.Height);
            }
            _image.Bitmap = novo;
        }

        /// <summary>
        /// Acha a inclinação (até 5 graus) que mais alinha os pixels escuros em linhas e gira a
        /// imagem de volta.
        /// </summary>
        public void Deskew(DeskewType type)
        {
            int w = _image.Bitmap.Width, h = _image.Bitmap.Height;
            int[] px = LerPixels();
            var escuros = Enumerable.Range(0, px.Length).Where(i => Luz(px[i]) < 128).ToArray();
            double melhor = 0, melhorNota = -1;
            // De 0 para fora (0, -0,25, 0,25, ...), para que no empate fique o menor ângulo.
            foreach (double graus in Enumerable.Range(0, 41).Select(k => (k + 1) / 2 * (k % 2 == 0 ? 0.25 : -0.25)))
            {
                double tan = Math.Tan(graus * Math.PI / 180);
                long[] linhas = new long[h + 2 * w];
                foreach (int i in escuros)
                    linhas[(int)Math.Round(i / w - (i % w) * tan) + w]++;
                double nota = linhas.Sum(c => (double)c * c);
                if (nota > melhorNota)
                {
                    melhorNota = nota;
                    melhor = graus;
                }
            }
            if (melhor == 0)
                return;

            Bitmap novo = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(novo))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.TranslateTransform(w / 2f, h / 2f);
                g.RotateTransform((float)-melhor);
                g.TranslateTransform(-w / 2f, -h / 2f);
                g.DrawImage(_image.Bitmap, 0, 0, w, h);
            }
            _image.Bitmap = novo;
        }

        /// <summary>
        /// Apaga (deixa branco) o pixel escuro que tem no máximo um vizinho escuro.
        /// </summary>
        public void Despeckle()
        {
            int w = _image.Bitmap.Width, h = _image.Bitmap.Height;
            int[] px = LerPixels();
            bool[] escuro = px.Select(p => Luz(p) < 128).ToArray();
            int[] saida = (int[])px.Clone();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!escuro[y * w + x])
                        continue;
                    int vizinhos = -1; // o próprio pixel entra na conta abaixo
                    for (int j = Math.Max(0, y - 1); j <= Math.Min(h - 1, y + 1); j++)
                        for (int i = Math.Max(0, x - 1); i <= Math.Min(w - 1, x + 1); i++)
                            if (escuro[j * w + i])
                                vizinhos++;
                    if (vizinhos <= 1)
                        saida[y * w + x] = Color.White.ToArgb();
                }
            GravarPixels(saida);
        }

        /// <summary>
        /// Reduz a imagem a preto e branco (só a profundidade 1 é pedida), sem pontilhado.
        /// </summary>
        public void ColorDepth(int bitsPerPixel, PaletteType palette, DitherType dither)
        {
            // bitsPerPixel, palette and dither are ignored in this stub. Every call gives a 1-bit
            // image, where a pixel turns white when its luminance is 128 or more and black
            // otherwise. The ImagXpress method instead converts to the requested depth, palette
            // and dither.
            int w = _image.Bitmap.Width, h = _image.Bitmap.Height;
            int[] px = LerPixels();
            // Paleta de 1 bit: 0 preto, 1 branco.
            Bitmap novo = new Bitmap(w, h, PixelFormat.Format1bppIndexed);
            BitmapData d = novo.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            for (int y = 0; y < h; y++)
            {
                byte[] linha = new byte[d.Stride];
                for (int x = 0; x < w; x++)
                    if (Luz(px[y * w + x]) >= 128)
                        linha[x >> 3] |= (byte)(0x80 >> (x & 7));
                Marshal.Copy(linha, 0, d.Scan0 + y * d.Stride, d.Stride);
            }
            novo.UnlockBits(d);
            _image.Bitmap = novo;
        }

        public void Dispose()
        {
        }

        static int Luz(int argb)
        {
            return (((argb >> 16) & 255) * 299 + ((argb >> 8) & 255) * 587 + (argb & 255) * 114) / 1000;
        }

        void MudarCanais(Func<int, int> f)
        {
            int[] tabela = Enumerable.Range(0, 256).Select(v => Math.Max(0, Math.Min(255, f(v)))).ToArray();
            GravarPixels(LerPixels().Select(p => (int)(p & 0xFF000000) | tabela[(p >> 16) & 255] << 16 | tabela[(p >> 8) & 255] << 8 | tabela[p & 255]).ToArray());
        }

        int[] LerPixels()
        {
            Bitmap b = _image.Bitmap;
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width);
            b.UnlockBits(d);
            return px;
        }

        void GravarPixels(int[] px)
        {
            Bitmap b = _image.Bitmap;
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(px, y * b.Width, d.Scan0 + y * d.Stride, b.Width);
            b.UnlockBits(d);
        }
    }
}
