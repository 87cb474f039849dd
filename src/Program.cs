using System;
using System.Windows.Forms;

namespace Gartelio.SGP.LeitordeProvas
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada: abre a janela principal.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FrmPrincipal());
        }
    }
}
