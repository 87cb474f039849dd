// Substituto simples do scanner TWAIN (controle TwainPro 4), um aparelho que não é refeito aqui:
// o alimentador é a pasta da variável de ambiente SCANNER_FEEDER, cujas imagens, em ordem de nome,
// são entregues como páginas. Sem essa pasta o scanner não está ligado.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace PegasusImaging.WinForms.TwainPro4
{
    public enum tagenumCapability { CapFeederEnabled, CapAutoFeed, CapXResolution, CapYResolution, CapIndicators, CapUIControllable, CapShowIndicators }
    public enum tagenumCapType { OneValue }
    public enum tagenumBool { False, True }
    public enum tagenumEvaluationMode { EvalModeProductLicensed }

    public delegate void PostScanEventHandler(int classPtr, int objID, bool Cancel);

    /// <summary>
    /// Licença do próprio kit: o substituto não guarda estado de licença nem concede nada.
    /// </summary>
    public static class UnlockPICTwainPro
    {
        public static void PS_Unlock(int pw1, int pw2, int pw3, int pw4)
        {
        }
    }

    /// <summary>
    /// Páginas entregues e ainda não tomadas: um ponteiro não cabe no int do hDIB em 64 bits.
    /// </summary>
    static class Paginas
    {
        static readonly Dictionary<int, Bitmap> _paginas = new Dictionary<int, Bitmap>();
        static int _ultima;

        internal static int Entregar(Bitmap pagina)
        {
            lock (_paginas)
            {
                _paginas[++_ultima] = pagina;
                return _ultima;
            }
        }

        internal static Bitmap Tomar(int hDib)
        {
            lock (_paginas)
            {
                Bitmap pagina = _paginas[hDib];
                _paginas.Remove(hDib);
                return pagina;
            }
        }
    }

    public class PICTwainPro : IDisposable
    {
        bool _sessaoAberta;

        public event PostScanEventHandler PostScandotNet;

        static string Alimentador
        {
            get { return Environment.GetEnvironmentVariable("SCANNER_FEEDER"); }
        }

        public tagenumEvaluationMode EvalMode { set { } }
        public int hParentWnd { get; set; }
        public tagenumCapability Capability { get; set; }
        public tagenumCapType CapTypeOut { get; set; }
        public float CapValueOut { get; set; }
        public bool ShowUI { get; set; }
        public int hDIB { get; private set; }

        /// <summary>
        /// Com a sessão aberta o alimentador aceita qualquer capacidade.
        /// </summary>
        public bool CapSupported { get { return _sessaoAberta; } }

        public void OpenDSM()
        {
        }

        public int DataSourceCount { get { return Directory.Exists(Alimentador) ? 1 : 0; } }

        public string DataSourceList_Get(int index)
        {
            return "Alimentador TWAIN " + Alimentador;
        }

        public void SetDataSource(int index)
        {
        }

        public void SelectSource()
        {
        }

        public void OpenSession()
        {
            if (!Directory.Exists(Alimentador))
                throw new InvalidOperationException("Scanner não encontrado: SCANNER_FEEDER não nomeia uma pasta.");
            _sessaoAberta = true;
        }

        public void SetCapOut()
        {
        }

        /// <summary>
        /// Entrega cada imagem do alimentador como uma página: hDIB, depois PostScandotNet.
        /// </summary>
        public void StartSession()
        {
            if (!_sessaoAberta)
                throw new InvalidOperationException("Sessão não aberta.");
            foreach (string arquivo in Directory.GetFiles(Alimentador).OrderBy(a => a, StringComparer.Ordinal))
            {
                hDIB = Paginas.Entregar(new Bitmap(arquivo));
                if (PostScandotNet != null)
                    PostScandotNet(0, 0, false);
            }
        }

        public void CloseSession()
        {
            _sessaoAberta = false;
        }

        public void Dispose()
        {
            CloseSession();
        }
    }
}
