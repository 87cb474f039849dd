/*
 * Shared helpers for the tests. A base class empties the program's working folders before and
 * after each test, and static helpers create temporary folders, draw sample exam pages and read
 * pixels back. Tests do not run in parallel, because they share these folders, environment
 * variables and Status.bin.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gartelio.SGP.LeitordeProvas.Testes
{
    /// <summary>
    /// Base dos testes que usam as pastas do programa: começam e terminam com elas vazias.
    /// </summary>
    public abstract class ComPastas : IDisposable
    {
        protected ComPastas()
        {
            // The constructor calls Dispose, so a test starts with empty folders even if an
            // earlier run left files behind.
            Dispose();
        }

        public void Dispose()
        {
            // The separated-originals folder sits next to the reading folder, under the name given
            // in dirSeparadas.
            string separadas = Path.Combine(Path.GetDirectoryName(TConfigReader.DiretorioLeitura), ConfigurationManager.AppSettings["dirSeparadas"]);
            foreach (string pasta in new[] { TConfigReader.DiretorioLeitura, TConfigReader.DiretorioProcessado, TConfigReader.DiretorioErro, separadas })
                if (Directory.Exists(pasta))
                    Directory.Delete(pasta, true);
        }
    }

    static class Ajuda
    {
        public static string PastaTemporaria()
        {
            // A new Guid in the folder name keeps each call's folder apart from the others.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Página de prova: linhas de texto escuro, um pouco inclinadas, sobre fundo claro.
        /// </summary>
        public static void SalvarPagina(string arquivo, ImageFormat formato)
        {
            using (Bitmap b = new Bitmap(850, 1100))
            {
                using (Graphics g = Graphics.FromImage(b))
                using (Font f = new Font(FontFamily.GenericSansSerif, 12))
                {
                    g.Clear(Color.FromArgb(230, 230, 230));
                    // The 2-degree rotation tilts the text lines slightly. The loop then draws 24
                    // lines, with y running from 60 to 980.
                    g.RotateTransform(2);
                    for (int y = 60; y < 1000; y += 40)
                        g.DrawString("Questão " + y + ": resposta marcada", f, Brushes.DarkSlateGray, 60, y);
                }
                b.Save(arquivo, formato);
            }
        }

        /// <summary>
        /// Gif de ruído, que passa de 200 KB.
        /// </summary>
        public static void SalvarPaginaGrande(string arquivo)
        {
            // Seed 1 gives the same noise on every run. Random colours compress poorly, so the 700
            // by 700 GIF goes over 200 KB.
            Random r = new Random(1);
            using (Bitmap b = new Bitmap(700, 700))
            {
                for (int i = 0; i < 700 * 700; i++)
                    b.SetPixel(i % 700, i / 700, Color.FromArgb(r.Next(256), r.Next(256), r.Next(256)));
                b.Save(arquivo, ImageFormat.Gif);
            }
        }

        public static int[] LerPixels(Bitmap b)
        {
            // The pixels are locked as 32-bit ARGB whatever the file's own format, so each int can
            // be compared with Color.ToArgb.
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width);
            b.UnlockBits(d);
            return px;
        }
    }
}
