/*
 * Builds the program's working folder paths from application settings, relative to the
 * executable's folder, and creates each folder on every read, so callers always get a path that
 * exists.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace Gartelio.SGP.LeitordeProvas
{
    public class TConfigReader
    {
        private static string getDirectoryPath(string key)
        {
            // A rooted setting value makes Path.Combine return it unchanged, ignoring the
            // executable folder; a missing key throws NullReferenceException at ToString.
            string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),
                ConfigurationManager.AppSettings[key].ToString());
            Directory.CreateDirectory(path);
            return path;
        }

        public static string DiretorioLeitura
        {
            get
            {
                return getDirectoryPath("dirLeitura");
            }
        }

        public static string DiretorioErro
        {
            get
            {
                return getDirectoryPath("dirErro");
            }
        }

        public static string DiretorioErroSemPar
        {
            get
            {
                // Goes through DiretorioErro, so the parent error folder is also created before
                // this subfolder.
                string path = Path.Combine(DiretorioErro, "SemPar");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string DiretorioProcessado
        {
            get
            {
                return getDirectoryPath("dirProcessado");
            }
        }

        public static string DiretorioNomeInvalido
        {
            get
            {
                string path = Path.Combine(DiretorioErro, "NomeInvalido");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
