/*
 * xUnit tests that run the program's stages against real folders and local HTTP listeners.
 * Scanning uses the TWAIN substitute, which reads pages from the folder named in SCANNER_FEEDER.
 * Processing and sending use the TConfigReader folders, which ComPastas empties around each test.
 * The upload and version tests open their own HttpListener on the configured addresses, so nothing
 * else can be listening there. The explorer test puts a shell script named explorer first in PATH,
 * and that script records which folder was opened.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Gartelio.SGP.LeitordeProvas.Testes
{
    public class TesteEscanear : ComPastas
    {
        [Fact]
        public void DoScanSalvaCadaPaginaDoAlimentadorNaPastaDeLeitura()
        {
            string alimentador = Ajuda.PastaTemporaria();
            Ajuda.SalvarPagina(Path.Combine(alimentador, "p1.png"), ImageFormat.Png);
            Ajuda.SalvarPagina(Path.Combine(alimentador, "p2.png"), ImageFormat.Png);
            // The substitute scanner hands over the files in this folder as pages, in ordinal name
            // order.
            Environment.SetEnvironmentVariable("SCANNER_FEEDER", alimentador);
            TextBox log = new TextBox();
            Label lbl = new Label();
            bool cancelou;

            new ProvaScan(ref log, ref lbl).DoScan(0, out cancelou);

            Assert.False(cancelou);
            // Scanned pages land in the reading folder as GIFs. A width of 850 shows the whole
            // page was kept.
            string[] paginas = Directory.GetFiles(TConfigReader.DiretorioLeitura, "*.gif");
            Assert.Equal(2, paginas.Length);
            using (Bitmap b = new Bitmap(paginas[0]))
                Assert.Equal(850, b.Width);
            Assert.Equal("Total de Imagens: 2", lbl.Text);
        }

        [Fact]
        public void SemAlimentadorDoScanPedeParaVerificarOScanner()
        {
            // With the variable cleared, the substitute reports zero data sources, and DoScan
            // turns that into an ApplicationException.
            Environment.SetEnvironmentVariable("SCANNER_FEEDER", null);
            TextBox log = new TextBox();
            Label lbl = new Label();
            bool cancelou;

            var erro = Assert.Throws<ApplicationException>(() => new ProvaScan(ref log, ref lbl).DoScan(0, out cancelou));

            Assert.Equal("Favor verificar se o scanner está instalado e ligado corretamente.", erro.Message);
        }
    }

    public class TesteProcessar : ComPastas
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own log box and
        /// label.
        /// </summary>
        TextBox log = new TextBox();
        Label lbl = new Label();

        [Fact]
        public void TratarImagemFazUmaImagemXPretoEBrancoEUmaImagemCDeCadaPagina()
        {
            foreach (string nome in new[] { "p1.gif", "p2.gif" })
                Ajuda.SalvarPagina(Path.Combine(TConfigReader.DiretorioLeitura, nome), ImageFormat.Gif);

            ProvaScan scan = new ProvaScan(ref log, ref lbl);
            scan.TratarImagem(false);

            // The originals leave the reading folder and are expected in DirSeparadas.
            Assert.Empty(Directory.GetFiles(TConfigReader.DiretorioLeitura));
            foreach (string nome in new[] { "p1.gif", "p2.gif" })
            {
                Assert.True(File.Exists(Path.Combine(scan.DirSeparadas, nome)));
                using (Bitmap x = new Bitmap(Path.Combine(TConfigReader.DiretorioProcessado, "X" + nome)))
                {
                    // The X image is 1700 pixels wide, twice the 850-pixel page, and the C image
                    // is 740 wide.
                    Assert.Equal(1700, x.Width);
                    var cores = Ajuda.LerPixels(x).Distinct().OrderBy(c => c);
                    // The pixels are sorted as signed ints. Black.ToArgb() is -16777216 and White
                    // is -1, so black comes first.
                    Assert.Equal(new[] { Color.Black.ToArgb(), Color.White.ToArgb() }, cores);
                }
                using (Bitmap c = new Bitmap(Path.Combine(TConfigReader.DiretorioProcessado, "C" + nome)))
                    Assert.Equal(740, c.Width);
            }
        }

        [Theory]
        [InlineData(true, 0xFF, 0xD8)]
        [InlineData(false, 'G', 'I')]
        public void ComQualidadePaginaDeMaisDe200KBGanhaImagemCEmJpeg(bool qualidade, int byte0, int byte1)
        {
            string pagina = Path.Combine(TConfigReader.DiretorioLeitura, "grande.gif");
            Ajuda.SalvarPaginaGrande(pagina);
            // This checks the precondition itself: the page has to be over 200 KB to take the
            // quality path.
            Assert.True(new FileInfo(pagina).Length > 200 * 1024);

            new ProvaScan(ref log, ref lbl).TratarImagem(qualidade);

            byte[] c = File.ReadAllBytes(Path.Combine(TConfigReader.DiretorioProcessado, "Cgrande.gif"));
            Assert.Equal(new[] { byte0, byte1 }, new int[] { c[0], c[1] });
        }

        [Fact]
        public void GifQueNaoEImagemFicaNoLogComoNaoProcessadaEAsOutrasPaginasSeguem()
        {
            string ruim = Path.Combine(TConfigReader.DiretorioLeitura, "ruim.gif");
            File.WriteAllText(ruim, "não é imagem");
            Ajuda.SalvarPagina(Path.Combine(TConfigReader.DiretorioLeitura, "boa.gif"), ImageFormat.Gif);

            new ProvaScan(ref log, ref lbl).TratarImagem(false);

            // The bad file is logged and stays in the reading folder, while the good page still
            // gets its X and C images.
            Assert.Contains("Imagem " + ruim + " não processada.", log.Text);
            Assert.True(File.Exists(ruim));
            Assert.True(File.Exists(Path.Combine(TConfigReader.DiretorioProcessado, "Xboa.gif")));
            Assert.True(File.Exists(Path.Combine(TConfigReader.DiretorioProcessado, "Cboa.gif")));
        }
    }

    public class TesteQualidade
    {
        [Fact]
        public void SoOStatusAFicaAtivo()
        {
            ProvaScan.escreveStatus("A");
            Assert.True(ProvaScan.lerStatus());

            ProvaScan.escreveStatus("I");
            Assert.False(ProvaScan.lerStatus());

            // Status.bin is found relative to the current directory. Without it, lerStatus returns
            // false.
            File.Delete("Status.bin");
            Assert.False(ProvaScan.lerStatus());
        }
    }

    public class TesteEnviar
    {
        /// <summary>
        /// This value is used directly as a listener prefix, so it has to end with "/", as
        /// HttpListener requires.
        /// </summary>
        string servidor = ConfigurationManager.AppSettings["UploadServer"];

        [Fact]
        public async Task DoUploadEntregaOArquivoComNomeETamanhoNoCabecalho()
        {
            string arquivo = Path.Combine(Ajuda.PastaTemporaria(), "Xprova.gif");
            File.WriteAllText(arquivo, "conteudo da prova");
            using (HttpListener ouvinte = new HttpListener())
            {
                ouvinte.Prefixes.Add(servidor);
                ouvinte.Start();
                // The upload runs on another task because GetContext blocks the test thread until
                // the request arrives.
                Task envio = Task.Run(() => new ProvaUpload().DoUpload(arquivo));

                HttpListenerContext ctx = ouvinte.GetContext();
                string corpo = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Closing the response lets DoUpload finish. Awaiting the task rethrows any upload
                // failure.
                ctx.Response.Close();
                await envio;

                Assert.Equal(Path.DirectorySeparatorChar + "Xprova.gif", ctx.Request.Headers["fileName"]);
                // "conteudo da prova" is 17 one-byte characters, so fileSize is "17".
                Assert.Equal("17", ctx.Request.Headers["fileSize"]);
                Assert.Contains("conteudo da prova", corpo);
            }
        }

        [Fact]
        public void SemServidorDoUploadFalhaNomeandoArquivoEServidor()
        {
            string arquivo = Path.Combine(Ajuda.PastaTemporaria(), "Xprova.gif");
            File.WriteAllText(arquivo, "conteudo da prova");

            // Assert.Throws needs exactly the type Exception; a subclass would fail this test.
            var erro = Assert.Throws<Exception>(() => new ProvaUpload().DoUpload(arquivo));

            Assert.Contains("Erro ao enviar arquivo " + arquivo + " para o servidor " + servidor, erro.Message);
        }

        [Fact]
        public void ComParDaXCEOriginalDeCadaParESemParORestante()
        {
            string pasta = Ajuda.PastaTemporaria();
            // Xa, Ca and a form a complete pair. Cb has no X and Xc has no C, so both stay
            // unpaired.
            foreach (string nome in new[] { "Xa.gif", "Ca.gif", "a.gif", "Cb.gif", "Xc.gif" })
                File.WriteAllText(Path.Combine(pasta, nome), nome);
            Func<string[], string[]> caminhos = nomes => nomes.Select(n => Path.Combine(pasta, n)).ToArray();

            // The paired list is checked in order: X, C, then the original. The unpaired list is
            // sorted before it is compared.
            Assert.Equal(caminhos(new[] { "Xa.gif", "Ca.gif", "a.gif" }), Utils.RecuperarArquivosComPar(pasta));
            Assert.Equal(caminhos(new[] { "Cb.gif", "Xc.gif" }), Utils.RecuperarArquivosSemPar(pasta).OrderBy(a => a));
        }
    }

    public class TesteVersao
    {
        [Theory]
        [InlineData("1", true)]
        [InlineData("0", false)]
        public async Task VersaoLeOsNosDoServidorDeAtualizacao(string requerido, bool obrigatorio)
        {
            // UpdateServer is a format string, and its {0} takes the version being asked about.
            Uri endereco = new Uri(string.Format(ConfigurationManager.AppSettings["UpdateServer"], "1.0.0"));
            List<string> pedidas = new List<string>();
            using (HttpListener ouvinte = new HttpListener())
            {
                ouvinte.Prefixes.Add(endereco.GetLeftPart(UriPartial.Authority) + "/");
                ouvinte.Start();
                Task servidor = Task.Run(() =>
                {
                    // The listener answers three requests because each Versao call makes a request
                    // of its own.
                    for (int i = 0; i < 3; i++)
                    {
                        HttpListenerContext ctx = ouvinte.GetContext();
                        pedidas.Add(ctx.Request.Url.ToString());
                        byte[] xml = Encoding.UTF8.GetBytes("<updater><version>2.0.0</version><required>" + requerido + "</required><url>http://localhost/novo.zip</url></updater>");
                        ctx.Response.OutputStream.Write(xml, 0, xml.Length);
                        ctx.Response.Close();
                    }
                });

                Assert.Equal("2.0.0", Versao.GetVersion("1.0.0"));
                Assert.Equal("http://localhost/novo.zip", Versao.GetUrl("1.0.0"));
                Assert.Equal(obrigatorio, Versao.GetRequired("1.0.0"));
                await servidor;
            }
            // Each request has to be exactly the formatted URL, query included.
            Assert.All(pedidas, p => Assert.Equal(endereco.ToString(), p));
        }
    }

    public class TesteInicio
    {
        [Fact]
        public void AJanelaAbreComAQualidadeDoStatusBin()
        {
            // The status is written before the window opens, so the checkbox starts checked when
            // Load reads it.
            ProvaScan.escreveStatus("A");
            using (FrmPrincipal janela = new FrmPrincipal())
            {
                // Showing the form raises Load, which reads the status.
                janela.Show();

                Assert.True(janela.Visible);
                Assert.True(((CheckBox)janela.Controls["chkQualidade"]).Checked);
            }
        }
    }

    public class TestePastaDeErro : ComPastas
    {
        [Fact]
        public void ShowWindowsExplorerAbreOExplorerComAPasta()
        {
            string bin = Ajuda.PastaTemporaria();
            string aberta = Path.Combine(bin, "aberta.txt");
            // The script writes its first argument to aberta.txt. chmod marks it executable, which
            // is why the test needs a Unix-like system.
            File.WriteAllText(Path.Combine(bin, "explorer"), "#!/bin/sh\necho \"$1\" > \"" + aberta + "\"\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                Utils.ShowWindowsExplorer(TConfigReader.DiretorioErro);
                // Explorer starts without being awaited, so the test waits for the file, checking
                // up to 100 times 100 ms, about 10 seconds.
                for (int i = 0; i < 100 && !File.Exists(aberta); i++)
                    Thread.Sleep(100);
            }
            finally
            {
                // PATH is restored even if the call throws.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Equal(TConfigReader.DiretorioErro, File.ReadAllText(aberta).Trim());
        }
    }

    public class TesteArvoreDePastas
    {
        [Fact]
        public void RecuperarArquivosRecursivoListaOsArquivosDaPastaAntesDosDasSubpastas()
        {
            string pasta = Ajuda.PastaTemporaria();
            // The expected order puts the top folder's file first, then sub, then sub2. y.gif is
            // left out by the *.txt pattern.
            string[] arquivos = { "z.txt", Path.Combine("sub", "a.txt"), Path.Combine("sub", "sub2", "b.txt") };
            Directory.CreateDirectory(Path.Combine(pasta, "sub", "sub2"));
            foreach (string a in arquivos.Concat(new[] { "y.gif" }))
                File.WriteAllText(Path.Combine(pasta, a), a);

            Assert.Equal(arquivos.Select(a => Path.Combine(pasta, a)), Utils.RecuperarArquivosRecursivo(pasta, "*.txt"));
        }
    }
}
