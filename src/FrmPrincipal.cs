/*
 * Builds the main window in code and ties each button to one stage of the work: scanning pages
 * through ProvaScan, processing them with the quality option, sending processed pairs through
 * ProvaUpload, and opening the error folder. The quality checkbox follows a saved status: it is
 * read with ProvaScan.lerStatus on load and written back with escreveStatus whenever it changes.
 * On load the form also asks the update server about the current version. A required update closes
 * the window, and a WebException only adds a log line. Every message goes to the read-only log box
 * through Log.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Gartelio.SGP.LeitordeProvas
{
    /// <summary>
    /// Janela principal: o log, o total de imagens, a qualidade e um botão para cada etapa.
    /// </summary>
    public class FrmPrincipal : Form
    {
        #region Variáveis
        TextBox txtLog;
        Label lblTotal;
        CheckBox chkQualidade;
        #endregion

        #region Construtor
        public FrmPrincipal()
        {
            Text = "Leitor de Provas";
            ClientSize = new Size(640, 480);

            // The log box fills the area between the button row and the total label, and the user
            // cannot edit it.
            txtLog = new TextBox { Name = "txtLog", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(10, 45, 620, 395) };
            lblTotal = new Label { Name = "lblTotal", Text = "Total de Imagens: 0", Bounds = new Rectangle(10, 450, 300, 20) };
            // Tests find this control through Controls["chkQualidade"], which looks it up by its
            // Name.
            chkQualidade = new CheckBox { Name = "chkQualidade", Text = "Qualidade", Bounds = new Rectangle(520, 12, 110, 24) };
            chkQualidade.CheckedChanged += chkQualidade_CheckedChanged;

            // The buttons start 125 pixels apart, which is each button's width of 120 plus a gap
            // of 5.
            Controls.AddRange(new Control[] { txtLog, lblTotal, chkQualidade,
                Botao("btnEscanear", "Escanear", 10, btnEscanear_Click),
                Botao("btnProcessar", "Processar", 135, btnProcessar_Click),
                Botao("btnEnviar", "Enviar", 260, btnEnviar_Click),
                Botao("btnPastaErro", "Pasta de erros", 385, btnPastaErro_Click) });

            Load += FrmPrincipal_Load;
        }
        #endregion

        #region Eventos
        void FrmPrincipal_Load(object sender, EventArgs e)
        {
            // If the saved status is true, setting Checked fires chkQualidade_CheckedChanged,
            // which writes the status back right after it was read.
            chkQualidade.Checked = ProvaScan.lerStatus();

            // Verifica se há versão nova; sem o servidor o programa segue.
            string versaoAtual = Application.ProductVersion;
            try
            {
                // If the server demands an update, the window is closed from inside Load, and the
                // return stops the optional version check from running.
                if (Versao.GetRequired(versaoAtual))
                {
                    MessageBox.Show("É obrigatório atualizar o Leitor de Provas: " + Versao.GetUrl(versaoAtual), Text);
                    Close();
                    return;
                }
                string novaVersao = Versao.GetVersion(versaoAtual);
                // The versions are compared as System.Version, so 1.10.0 ranks above 1.9.0, which
                // a plain string comparison would not do.
                if (new Version(novaVersao) > new Version(versaoAtual))
                    Log("Nova versão " + novaVersao + " disponível em " + Versao.GetUrl(versaoAtual));
            }
            catch (WebException)
            {
                Log("Não foi possível verificar a versão.");
            }
        }

        void chkQualidade_CheckedChanged(object sender, EventArgs e)
        {
            // Only "A" stands for active. TesteQualidade shows that "I" and a missing file both
            // read back as false.
            ProvaScan.escreveStatus(chkQualidade.Checked ? "A" : "I");
        }

        void btnEscanear_Click(object sender, EventArgs e)
        {
            bool cancelou;
            try
            {
                // ProvaScan gets the log box and the total label so it can write to them, and it
                // gets the window handle as an int. Scanner failures arrive as
                // ApplicationException and are shown in a message box.
                new ProvaScan(ref txtLog, ref lblTotal).DoScan(Handle.ToInt32(), out cancelou);
                if (cancelou)
                    Log("Seleção do scanner cancelada.");
            }
            catch (ApplicationException err)
            {
                MessageBox.Show(err.Message, Text);
            }
        }

        void btnProcessar_Click(object sender, EventArgs e)
        {
            new ProvaScan(ref txtLog, ref lblTotal).TratarImagem(chkQualidade.Checked);
        }

        void btnEnviar_Click(object sender, EventArgs e)
        {
            // Unpaired files are moved out before the upload loop starts, so that loop sees only
            // complete pairs.
            string pasta = TConfigReader.DiretorioProcessado;

            // Imagens sem par não são enviadas: vão para a pasta de erro.
            foreach (string arquivo in Utils.RecuperarArquivosSemPar(pasta))
            {
                string destino = Path.Combine(TConfigReader.DiretorioErroSemPar, Path.GetFileName(arquivo));
                // File.Move throws if a file with the same name is already in the error folder,
                // and this loop does not catch that.
                File.Move(arquivo, destino);
                Log("Imagem sem par movida para " + destino);
            }

            ProvaUpload upload = new ProvaUpload();
            foreach (string arquivo in Utils.RecuperarArquivosComPar(pasta))
            {
                try
                {
                    // A failure on one file is logged, and the loop goes on to the next file.
                    upload.DoUpload(arquivo);
                    Log("Arquivo enviado: " + arquivo);
                }
                catch (Exception err)
                {
                    Log(err.Message);
                }
            }
        }

        void btnPastaErro_Click(object sender, EventArgs e)
        {
            Utils.ShowWindowsExplorer(TConfigReader.DiretorioErro);
        }
        #endregion

        #region Funções
        Button Botao(string nome, string texto, int x, EventHandler clique)
        {
            // All buttons share the top row at y 10 and are 120 by 28 pixels.
            Button botao = new Button { Name = nome, Text = texto, Bounds = new Rectangle(x, 10, 120, 28) };
            botao.Click += clique;
            return botao;
        }

        void Log(string texto)
        {
            // AppendText also scrolls the box down to the newest line.
            txtLog.AppendText(texto + Environment.NewLine);
        }
        #endregion
    }
}
