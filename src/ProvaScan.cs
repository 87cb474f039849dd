using System;
using System.Linq;
using System.Text;
using System.IO;
using PegasusImaging.WinForms.ImagXpress8;
using PegasusImaging.WinForms.TwainPro4;
using System.Windows.Forms;
using System.Drawing;
using System.Configuration;
using System.Diagnostics;

namespace Gartelio.SGP.LeitordeProvas
{
    /// <summary>
    /// Drives one scanning session and turns the saved pages into paired output files; the
    /// directory paths are built once in the constructor from the executable's folder plus app
    /// settings.
    /// </summary>
    public class ProvaScan
    {
        #region Variáveis
        //Image
        ImagXpress _Image;

        //Objeto de Scan
        PICTwainPro _ScanImage;
        
        //Console
        TextBox _log;
        
        //Label
        Label _Label;

        //Codigo de Barra
        string _CodigoBarraPagina;

        string _dirLeitura, _dirProcessado, _dirErro, _dirSeparadas;
        string listaImagens;
        int contImagems;

        /// <summary>
        /// Shared by all instances; the finalizer disposes it, so a finalized instance can leave it
        /// disposed for the others.
        /// </summary>
        public static ImagXpress _ix;

        #endregion

        #region Construtor
        /// <summary>
        /// Runs on the finalizer thread; _Image and _ScanImage are disposed unguarded, so an
        /// exception here is not caught.
        /// </summary>
        ~ProvaScan()
        {
            _Image.Dispose();
            _ScanImage.Dispose();

            try
            {
                _ix.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Construtor da ProvaScan
        /// </summary>
        /// <param name="txtLog">Campo que será enviado o retorno das mensagens</param>
        /// <param name="lbl">Campo que retorna a quantidade de arquivos a serem enviados</param>
        public ProvaScan(ref TextBox txtLog, ref Label lbl)
        {
            // Kills every process with the configured name before any scanner object is created; a
            // missing setting throws here, before anything else is set up.
            Utils.EncerrarProcesso(ConfigurationManager.AppSettings["ProcessoEncerrar"].ToString());

            //Binda o objeto do Scan com Image
            _ScanImage = new PICTwainPro();
            _ScanImage.PostScandotNet += _ScanImage_PostScandotNet;
            _Image = new ImagXpress();

            //Inicializa as variáveis
            _log = txtLog;
            _Label = lbl;

            //Botem o diretorio de leitura, processado e erro
            DirLeitura = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), ConfigurationManager.AppSettings["dirLeitura"].ToString());
            DirProcessado = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), ConfigurationManager.AppSettings["dirProcessado"].ToString());
            DirErro = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), ConfigurationManager.AppSettings["dirErro"].ToString());
            DirSeparadas = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), ConfigurationManager.AppSettings["dirSeparadas"].ToString());

            // Creating the folders here lets TratarImagem and the scan handler assume they exist.
            CriarDiretorio();
        }
        #endregion

        #region Funções
        /// <summary>
        /// CreateDirectory already succeeds when the folder exists, so the Exists checks only skip
        /// a call.
        /// </summary>
        public void CriarDiretorio()
        {
            if (!Directory.Exists(DirLeitura))
            {
                Directory.CreateDirectory(DirLeitura);
            }

            if (!Directory.Exists(DirProcessado))
            {
                Directory.CreateDirectory(DirProcessado);
            }

            if (!Directory.Exists(DirErro))
            {
                Directory.CreateDirectory(DirErro);
            }

            if (!Directory.Exists(DirSeparadas))
            {
                Directory.CreateDirectory(DirSeparadas);
            }
        }

        /// <summary>
        /// Função que trata as imagens a serem digitalizadas
        /// </summary>
        public void TratarImagem(bool qualidade)
        {
            // Declared outside the loop so the finally block can dispose whatever was created
            // before a failure.
            ImageX x1 = null;
            ImageX x2 = null;
            Processor p = null;
            Processor p2 = null;
            string listaLog = "";

            /// Pegar os arquivos do tipo gif do diretório de leitura 
            string[] file = System.IO.Directory.GetFiles(_dirLeitura, "*.gif");
            // An empty read folder is only logged; the loop then does nothing.
            if (file.Length>0)
                _log.Text += "Processando as imagens das provas..." + Environment.NewLine;
            else
                _log.Text += "Nenhuma imagem encontrada em " + _dirLeitura + Environment.NewLine;

            /// Faça enquanto tiver os 
            foreach (string fileName in file)
            {
                // A failure on one file is logged and the loop goes on to the next; the source gif
                // stays in the read folder.
                try
                {
                    /// Espera o termino do processo
                    Application.DoEvents();

                    //Pega o nome do arquivo
                    String Arquivo = System.IO.Path.GetFileName(fileName);

                    //Pega a imagem 
                    x1 = ImageX.FromFile(fileName);

                    // p edits x1 in place; x2 is copied first so the small copy starts from the
                    // unprocessed image.
                    p = new Processor(x1);

                    //Cria a copia para processar a imagem e salvar em 20 kb
                    x2 = x1.Copy();

                    p2 = new Processor(x2);

                    p.ContrastMethod = ContrastMethod.Preserving;

                    /// Aumenta o Contraste na imagem em X imagem principal
                    p.Contrast(20);

                    //Ajusta tamanho somente da imagem principal
                    int novaAltura = x1.ImageXData.Height * 1700 / x1.ImageXData.Width;
                    p.Resize(new System.Drawing.Size(1700, novaAltura), ResizeType.Stretch);
                    p.Deskew(DeskewType.Bilinear);
                    p.Despeckle();

                    /// Tira as Cores ficando Preto e Branco                    
                    p.ColorDepth(1, PaletteType.Optimized, DitherType.None);

                    //Caminhos de pastas
                    string pathFileX = _dirProcessado;
                    string fixProcessada = " processada.";

                    /// Cria Pasta
                    Directory.CreateDirectory(pathFileX);

                    // Determina o formato de salvamento
                    SaveOptions opt = new SaveOptions();
                    opt.Format = ImageXFormat.Gif;

                    /// salva a imagem com gravando com _ especial...p/ pesquisar como exceção
                    string fileSave = System.IO.Path.Combine(pathFileX, ("X" + Arquivo));
                    x1.Save(fileSave, opt);

                    ///Agora processa o arquivo de 20Kb....... 
                    novaAltura = x2.ImageXData.Height * 740 / x2.ImageXData.Width;
                    p2.Resize(new System.Drawing.Size(740, novaAltura), ResizeType.Stretch);
                    p2.Deskew(DeskewType.Bilinear);

                    p2.ContrastMethod = ContrastMethod.Preserving;

                    p2.Contrast(30);
                    p2.Brightness(8);

                    // Determina o formato de salvamento
                    opt = new SaveOptions();
                    opt.Format = ImageXFormat.Gif;

                    /// salva a imagem de 20 Kb com gravando com c especial...p/ pesquisar como exceção
                    string fileSave20K = System.IO.Path.Combine(pathFileX, ("C" + Arquivo));

                    //Pega o tamanho do arquivo
                    FileInfo fi = new FileInfo(fileName);
                    // Compares the original scanned file, not the copy; 200 KB is the limit, e.g.
                    // a 210,000-byte file gives 205 KB and fails.
                    Boolean tamanhoOk = (fi.Length / 1024) <= 200;

                    //Se a qualidade estiver ativa e o arquivo passar de 200 KB, a imagem é comprimida
                    if (qualidade && !tamanhoOk)
                    {
                        // The JPEG path reads the original file from disk, so the contrast and
                        // brightness applied to x2 are not in this output.
                        ComprimeImagem(fileName, fileSave20K);
                    }
                    else
                    {
                        x2.Save(fileSave20K, opt);
                    }

                    //Após salvar tira da lista de controle, para que essa imagem passe a não existir mais ali para processamento da OCR
                    Directory.CreateDirectory(pathFileX);
                    string caminhoSave = Path.GetFileName(fileSave20K);
                    caminhoSave = Path.Combine(pathFileX, caminhoSave);
                    File.Move(fileSave20K, caminhoSave);

                    caminhoSave = Path.GetFileName(fileName);
                    caminhoSave = Path.Combine(_dirSeparadas, caminhoSave);
                    File.Move(fileName, caminhoSave);

                    // Newest entry goes on top of the log text.
                    listaLog = "Imagem " + fileName + fixProcessada + Environment.NewLine + listaLog;

                    _log.Text = "Processando as imagens das provas..." + Environment.NewLine + listaLog;
                }
                catch (Exception err)
                {
                    // The error goes on top of the log text, like a processed page, so the next page
                    // keeps it.
                    listaLog = string.Format("Imagem {0} não processada. {1} \t {2} {3}", fileName, err.Message, err.StackTrace, Environment.NewLine) + listaLog;
                    _log.Text = "Processando as imagens das provas..." + Environment.NewLine + listaLog;
                }
                finally
                {
                    // Disposing and forcing collection per file keeps native image memory from
                    // piling up across a large batch.
                    DisposeIfNotNull(x2, x1, p2, p);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        /// <summary>
        /// Faz a chamada do Contole do Scan
        /// </summary>
        /// <param name="handle">Handle do Scan</param>
        public void DoScan(int handle, out bool cancelou)
        {
            //Controle se deve abrir a janela de scan, ou a janela de configurar/Seleção de scan
            bool mostra_selecao = false,
                janela_cancelada = false;
            try
            {
                // A missing or non-boolean setting leaves the source selection skipped.
                mostra_selecao = Convert.ToBoolean(ConfigurationManager.AppSettings["EscolherScanner"].ToString());
            }
            catch { }
            if (mostra_selecao)
            {
                //Abre a janela de scan
                _ScanImage.OpenDSM();

                int dsCount = _ScanImage.DataSourceCount;
                if (dsCount > 1)
                {
                    for (int d = 0; d < dsCount; d++)
                    {
                        // A source counts only when "TWAIN" appears after the first character; the
                        // last match in the list wins.
                        if (_ScanImage.DataSourceList_Get(d).IndexOf("TWAIN", 0) > 0)
                        {
                            _ScanImage.SetDataSource(d);
                        }
                    }

                    //Tenta com a janela de scan
                    try { _ScanImage.SelectSource(); }
                    catch
                    {
                        janela_cancelada = true;
                    }
                }
            }
            // Only a failure of the selection dialog sets this; the caller must check it before
            // expecting pages.
            cancelou = janela_cancelada;
            if (janela_cancelada)
                return;
            else
            {
                try
                {
                    //Desbloqueia a licença do TwainPro
                    UnlockPICTwainPro.PS_Unlock(123456789, 123456789, 123456789, 123456789);

                    //Binda as configurações feitas
                    _ScanImage.EvalMode = tagenumEvaluationMode.EvalModeProductLicensed;
                    _ScanImage.hParentWnd = handle;

                    //Abre a sessão do Scan
                    _ScanImage.OpenSession();

                    #region Configurações do Scan
                    // Each capability is set only if the source reports support; any failure here
                    // is ignored and the scan goes on with driver defaults.
                    try
                    {
                        _ScanImage.Capability = tagenumCapability.CapFeederEnabled;
                        if (_ScanImage.CapSupported)
                        {
                            _ScanImage.CapTypeOut = tagenumCapType.OneValue;
                            _ScanImage.CapValueOut = Convert.ToSingle(PegasusImaging.WinForms.TwainPro4.tagenumBool.True);
                            _ScanImage.SetCapOut();
                        }

                        _ScanImage.Capability = tagenumCapability.CapAutoFeed;
                        if (_ScanImage.CapSupported)
                        {
                            _ScanImage.CapTypeOut = tagenumCapType.OneValue;
                            _ScanImage.CapValueOut = Convert.ToSingle(PegasusImaging.WinForms.TwainPro4.tagenumBool.True);
                            _ScanImage.SetCapOut();
                        }

                        _ScanImage.Capability = tagenumCapability.CapXResolution;
                        if (_ScanImage.CapSupported)
                        {
                            _ScanImage.CapTypeOut = tagenumCapType.OneValue;
                            // 200 dpi on both axes; the two settings are independent, so a source
                            // may accept one and not the other.
                            _ScanImage.CapValueOut = 200;
                            _ScanImage.SetCapOut();
                        }

                        _ScanImage.Capability = tagenumCapability.CapYResolution;
                        if (_ScanImage.CapSupported)
                        {
                            _ScanImage.CapTypeOut = tagenumCapType.OneValue;
                            _ScanImage.CapValueOut = 200;
                            _ScanImage.SetCapOut();
                        }

                        _ScanImage.Capability = tagenumCapability.CapIndicators;
                        if (_ScanImage.CapSupported)
                        {
                            // Indicators are enabled only when the source supports both indicators
                            // and UI control.
                            _ScanImage.Capability = tagenumCapability.CapUIControllable;
                            if (_ScanImage.CapSupported)
                            {
                                _ScanImage.CapTypeOut = tagenumCapType.OneValue;
                                _ScanImage.CapValueOut = Convert.ToSingle(PegasusImaging.WinForms.TwainPro4.tagenumBool.True);
                                _ScanImage.SetCapOut();
                            }

                            _ScanImage.Capability = tagenumCapability.CapShowIndicators;
                            if (_ScanImage.CapSupported)
                            {
                                _ScanImage.CapTypeOut = tagenumCapType.OneValue;
                                _ScanImage.CapValueOut = Convert.ToSingle(PegasusImaging.WinForms.TwainPro4.tagenumBool.True);
                                _ScanImage.SetCapOut();
                            }
                        }
                    }
                    catch { }
                    #endregion

                    //Esconde a Janela de Scan
                    _ScanImage.ShowUI = false;

                    //Começa a sessão
                    _ScanImage.StartSession();
                }
                catch (Exception) { _ScanImage.CloseSession(); throw new ApplicationException("Favor verificar se o scanner está instalado e ligado corretamente."); }
                finally { _ScanImage.CloseSession(); _ScanImage.Dispose(); }
            }

        }

        //Gera sequencia aleatória
        public string GetRandomNumbers()
        {
            // Three digits 0 to 8, since Next(9) excludes 9; a new Random per call seeded by the
            // clock can repeat the same digits for calls close together.
            Random random = new Random();
            String number = String.Empty;
            for (int i = 0; i < 3; i++)
                number = number + random.Next(9).ToString();
            return "_" + number;
        }

        //Trata as imagens digitalizadas
        void _ScanImage_PostScandotNet(System.Int32 classPtr, System.Int32 objID, System.Boolean Cancel)
        {
            //Grava com tatamento de mili segundos e sequencia aleatória
            String imageName = System.DateTime.Now.ToString("yy_MM_dd_HH_mm_ss_ffff") + GetRandomNumbers() + ".gif";

            listaImagens = "Salvando imagem..." + Path.Combine(DirLeitura, imageName) + Environment.NewLine + listaImagens;
            _log.Text = "Escaneando as provas..." + Environment.NewLine + listaImagens;
            contImagems++;
            _log.ScrollToCaret();
            _Label.Text = "Total de Imagens: " + contImagems;
            Application.DoEvents();

            // Fires once per scanned page; the page is saved as gif in the read folder for
            // TratarImagem to pick up later.
            ImageX x = ImageX.FromHdib(new IntPtr(_ScanImage.hDIB));

            SaveOptions opt = new SaveOptions();
            opt.Format = ImageXFormat.Gif;
            x.Save(Path.Combine(DirLeitura, imageName), opt);
            x.Dispose();
        }
        #endregion
        #region Methods

        /// <summary>
        /// Null entries are skipped so objects never created before a failure need no checks.
        /// </summary>
        private void DisposeIfNotNull(params IDisposable[] objs)
        {
            foreach (IDisposable o in objs)
            {
                if (o != null)
                    o.Dispose();
            }
        }

        /// <summary>
        /// Comprime a imagem em JPEG com qualidade 50
        /// </summary>
        /// <param name="entrada">arquivo de entrada</param>
        /// <param name="saida">arquivo de saída</param>
        private void ComprimeImagem(String entrada, String saida)
        {
            try
            {
                System.Drawing.Bitmap bmp1 = new Bitmap(entrada);

                int novaLargura = 740;
                // Height uses 1700 while width uses 740; with Min the smaller ratio wins, e.g. a
                // 1700x2200 source gives 740 wide by 957 high.
                int novaAltura = bmp1.Height * 1700 / bmp1.Width;

                int sourceWidth = bmp1.Width;
                int sourceHeight = bmp1.Height;

                float nPercentW = (float)novaLargura / sourceWidth;
                float nPercentH = (float)novaAltura / sourceHeight;

                float nPercent = Math.Min(nPercentW, nPercentH);

                int destWidth = (int)(sourceWidth * nPercent);
                int destHeight = (int)(sourceHeight * nPercent);

                // 24-bit RGB is needed because JPEG holds no palette or 1-bit image.
                Bitmap bmp2 = new Bitmap(destWidth, destHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                using (Graphics gfx = Graphics.FromImage(bmp2))
                {
                    gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    gfx.DrawImage(bmp1, 0, 0, destWidth, destHeight);
                }

                System.Drawing.Imaging.ImageCodecInfo myImageCodecInfo;
                System.Drawing.Imaging.EncoderParameters myEncoderParameters;
                System.Drawing.Imaging.EncoderParameter myEncoderParameter;

                myImageCodecInfo = GetEncoderInfo(System.Drawing.Imaging.ImageFormat.Jpeg);

                System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                // Quality 50 on the 0 to 100 JPEG scale.
                myEncoderParameter = new System.Drawing.Imaging.EncoderParameter(myEncoder, 50L);
                myEncoderParameters.Param[0] = myEncoderParameter;

                // The output keeps the name given by the caller even though its content is JPEG.
                bmp2.Save(saida, myImageCodecInfo, myEncoderParameters);

                // These disposes are skipped when an exception occurs; the error then becomes a
                // generic Exception with only the message kept.
                bmp1.Dispose();
                bmp2.Dispose();

            }
            catch (System.Exception error)
            {
                throw new Exception(string.Format("Não foi possivel salvar a imagem erro{0}\n", error.Message));
            }
        }

        /// <summary>
        /// Pega os parametros da imagem
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        private System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            // Searches the decoders list, which GDI+ shares for built-in formats; returns null
            // when none matches.
            System.Drawing.Imaging.ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();

            foreach (System.Drawing.Imaging.ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        public static void escreveStatus(string valor)
        {
            try
            {
                // Relative path, so the file lands in the current working directory, which need
                // not be the executable's folder.
                using (StreamWriter swEnvia = new StreamWriter("Status.bin"))
                {
                    swEnvia.Write(valor);
                }
            }
            catch (Exception)
            {
                throw (new Exception("Erro ao escrever a configuração"));
            }
        }

        public static Boolean lerStatus()
        {
            try
            {
                using (StreamReader srEnvia = new StreamReader("Status.bin"))
                {
                    // Only a first line of exactly "A" means true; a missing or unreadable file
                    // also gives false.
                    if (srEnvia.ReadLine() == "A")
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Pesquisa entre todas os codecs aquele que está disponível e retorna os seus parâmetros.
        /// </summary>
        /// <param name="format">Formato que se manipulará.</param>
        /// <returns>Retorna o objeto para pesquisa.</returns>
        private System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(System.Drawing.Imaging.ImageFormat format)
        {
            /// Pega os parâmetros da imagem informada e verifica se é do mesmo tipo do informado acima, caso sim retorna o parâmetro.
            return System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders().SingleOrDefault
            (
                c => c.FormatID == format.Guid
            );
        }
        #endregion

        #region Properties

        /// <summary>
        /// Propriedade de configuração do Image
        /// </summary>
        public ImagXpress Image
        {
            get { return _Image; }
            set { _Image = value; }
        }

        /// <summary>
        /// Propriedade de configuração da pasta de leitura
        /// </summary>
        public string DirLeitura
        {
            get { return _dirLeitura; }
            set { _dirLeitura = value; }
        }

        /// <summary>
        /// Propriedade de configuração da pasta de arquivos processados
        /// </summary>
        public string DirProcessado
        {
            get { return _dirProcessado; }
            set { _dirProcessado = value; }
        }

        /// <summary>
        ///  Propriedade de configuração da pasta de retorno de erros
        /// </summary>
        public string DirErro
        {
            get { return _dirErro; }
            set { _dirErro = value; }
        }

        /// <summary>
        ///  Propriedade que retorna o codigo de barra da página
        /// </summary>
        public string CodigoBarraPagina
        {
            get { return _CodigoBarraPagina; }
            set { _CodigoBarraPagina = value; }
        }
        #endregion

        public string DirSeparadas
        {
            get { return _dirSeparadas; }
            set { _dirSeparadas = value; }
        }
    }
}
