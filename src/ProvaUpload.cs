using System;
using System.IO;
using System.Net;
using System.Configuration;

namespace Gartelio.SGP.LeitordeProvas
{

    /// <summary>
    /// Responsável por enviar o arquivo de provas para o servidor
    /// </summary>
    public class ProvaUpload
    {
        ~ProvaUpload()
        {
        }

        public ProvaUpload()
        {
        }

        /// <summary>
        /// Obtêm o tamanho do arquivo
        /// </summary>
        /// <param name="fileName">Nome do arquivo</param>
        /// <returns></returns>
        private long getFileSize(string fileName)
        {
            FileStream fs = null;
            try
            {
                fs = File.OpenRead(fileName);                
                return fs.Length;
            }
            finally
            {
                // The finally still runs after the return, so the file is closed.
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Faz o upload do arquivo par o servidor, a url do servidor será lida de config
        /// </summary>
        /// <param name="FileName">Arquivo</param>
        public void DoUpload(string FileName)
        {
            WebClient wc = new WebClient();

            try
            {
                //obtêm o tamanho do arquivo que será enviado                
                long fileSize = getFileSize(FileName);

                //seta o proxy default para o cliente
                wc.Proxy = WebRequest.DefaultWebProxy;
                wc.Proxy.Credentials = CredentialCache.DefaultCredentials;

                //url do servidor
                Uri uri;

                //adiciona tamanho e nome do arquivo sendo enviado para o header da requisição
                wc.Headers.Add("fileSize", fileSize.ToString());
                // Substring keeps the last separator of this system, so "C:\provas\a.dat" sends "\a.dat"
                // and "/provas/a.dat" sends "/a.dat".
                wc.Headers.Add("fileName", FileName.Substring(FileName.LastIndexOf(Path.DirectorySeparatorChar)));

                //preenche o objeto uri com a url do servidor
                uri = new Uri(ConfigurationManager.AppSettings["UploadServer"]);

                if (uri.Scheme == Uri.UriSchemeFtp)
                {
                    uri = new Uri(uri, Path.GetFileName(FileName));
                }

                //envia o arquivo
                wc.UploadFile(uri, FileName);

            }
            catch (Exception ex)
            {                
                // Any failure, including config or size lookup, is rethrown with the original
                // message text and the original exception as inner exception.
                throw new Exception("Erro ao enviar arquivo " + FileName + 
                    " para o servidor " + ConfigurationManager.AppSettings["UploadServer"] 
                    + Environment.NewLine + "Mensagem original : " + ex.Message, ex);
            }
            finally
            {
                wc.Dispose();
            }

        }
    }
}
