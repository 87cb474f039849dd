/*
 * Collects file helpers for the scan folders, mostly built on the naming used when pages are
 * processed: a scanned name N.gif gives an X-prefixed and a C-prefixed copy. The name helpers swap
 * or drop the first character of a file name, the pairing methods use them to split a folder into
 * complete groups and leftovers, and the remaining methods search folders recursively, open
 * Explorer or stop processes by name.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Diagnostics;
using PegasusImaging.WinForms.ImagXpress8;

namespace Gartelio.SGP.LeitordeProvas
{
    public class Utils
    {
        /// <summary>
        /// Drops the first character of the file name, keeping the folder: C123.gif becomes
        /// 123.gif; the name must have at least one character or Substring throws.
        /// </summary>
        private static string GetFileOriginal(string path)
        {
            string arquivo = Path.GetFileName(path);
            arquivo = arquivo.Substring(1, arquivo.Length - 1);
            arquivo = Path.Combine(Path.GetDirectoryName(path), arquivo);
            return arquivo;
        }

        /// <summary>
        /// Replaces the first character with X, so C123.gif maps to X123.gif in the same folder;
        /// GetFileC does the same with C.
        /// </summary>
        private static string GetFileX(string path)
        {
            string arquivo = Path.GetFileName(path);
            arquivo = "X" + arquivo.Substring(1, arquivo.Length - 1);
            arquivo = Path.Combine(Path.GetDirectoryName(path), arquivo);
            return arquivo;
        }

        private static string GetFileC(string path)
        {
            string arquivo = Path.GetFileName(path);
            arquivo = "C" + arquivo.Substring(1, arquivo.Length - 1);
            arquivo = Path.Combine(Path.GetDirectoryName(path), arquivo);
            return arquivo;
        }

        /// <summary>
        /// Kills every running process whose name matches, given without the .exe extension; with
        /// no match the loop does nothing.
        /// </summary>
        public static void EncerrarProcesso(string nomeProcesso)
        {
            foreach (Process proc in Process.GetProcessesByName(nomeProcesso))
                proc.Kill();
        }

        public static bool ServerOK()
        {
            try
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Boolean CabecaPraBaixo(ref ImagXpress imgProva, string imageName)
        {
            return false;
        }

        /// <summary>
        /// Retorna uma array de arquivos que estão dentro do path passado por parãmetro.
        /// </summary>
        /// <param name="path">Path onde serão procurados os arquivos.</param>
        /// <param name="searchPattern">Filtro de procura.</param>
        /// <returns>Array de resultado da procura.</returns>
        public static string[] RecuperarArquivosRecursivo(string path, string searchPattern)
        {
            // Results come depth first: the folder's own matches, then each subfolder's full
            // result in the order Directory.GetDirectories returns them.
            ArrayList arrList = new ArrayList();

            // Verifica arquivos no diretorio atual
            string[] files = Directory.GetFiles(path, searchPattern);

            if (files.Length > 0)
                arrList.AddRange(files);

            // Verifica em todos os subdiretorios
            foreach (string direct in Directory.GetDirectories(path))
            {
                // Recursäo nos subdiretórios
                files = RecuperarArquivosRecursivo(direct, searchPattern);
                if (files.Length > 0)
                    arrList.AddRange(files);
            }

            return (string[])arrList.ToArray(typeof(string));
        }

        /// <summary>
        /// Abre o Windows Explorer no caminho informado.
        /// </summary>
        /// <param name="path"></param>
        public static void ShowWindowsExplorer(String path)
        {
            Process.Start("explorer", path);
        }

        /// <summary>
        /// Retorna as imagens que possuem par
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static String[] RecuperarArquivosComPar(String path)
        {
            ArrayList all = new ArrayList();

            // Saber quais arquivos possuem par
            foreach (string arq in Directory.GetFiles(path, "C*.gif"))
            {
                // Each C file is the key of a group; a group is kept only when its X counterpart
                // exists, and the original without prefix is added only if it is also in this
                // folder.
                string arqBarCode = GetFileX(arq);

                if (File.Exists(arqBarCode))
                {
                    all.Add(arqBarCode);
                    all.Add(arq);
                    string arqOrig = GetFileOriginal(arq);
                    if (File.Exists(arqOrig))
                        all.Add(arqOrig);
                }
            }

            if (all.Count > 0)
                return (String[])all.ToArray(typeof(string));
            else
                return new String[0];
        }

        public static String[] RecuperarArquivosSemPar(String path)
        {
            ArrayList all = new ArrayList();
            // Example: with X1.gif, C1.gif, 1.gif and C2.gif, the paired list is X1, C1, 1, so
            // only C2.gif is returned; an X file whose C file is missing is also returned.
            all.AddRange(RecuperarArquivosComPar(path));

            ArrayList nonPair = new ArrayList();

            foreach (string arq in Directory.GetFiles(path, "*.gif"))
            {
                if (!all.Contains(arq))
                {
                    nonPair.Add(arq);
                }
            }

            if (nonPair.Count > 0)
                return (String[])nonPair.ToArray(typeof(string));
            else
                return new String[0];
        }
    }
}
