// Substituto dos servidores do produto (envio de provas e atualização), só nesta máquina.
// Uso: Servidor.exe <LeitordeProvas.exe.config> <pasta dos recebidos> <versão nova> <url> <versão mínima>
// Escuta na porta e nos caminhos que UploadServer e UpdateServer do arquivo de configuração nomeiam.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Gartelio.SGP.LeitordeProvas.Stubs
{
    static class Servidor
    {
        static void Main(string[] args)
        {
            XmlDocument config = new XmlDocument();
            config.Load(args[0]);
            Uri upload = new Uri(config.SelectSingleNode("//add[@key='UploadServer']/@value").Value);
            Uri update = new Uri(string.Format(config.SelectSingleNode("//add[@key='UpdateServer']/@value").Value, ""));
            string pasta = args[1];
            Directory.CreateDirectory(pasta);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + upload.Port + "/");
            if (update.Port != upload.Port)
                listener.Prefixes.Add("http://localhost:" + update.Port + "/");
            listener.Start();
            Console.WriteLine("Servidor substituto em " + upload.GetLeftPart(UriPartial.Path) + " e " + update.GetLeftPart(UriPartial.Path));

            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string resposta;
                try
                {
                    if (ctx.Request.Url.AbsolutePath == upload.AbsolutePath)
                        resposta = Receber(ctx.Request, pasta);
                    else if (ctx.Request.Url.AbsolutePath == update.AbsolutePath)
                        resposta = string.Format("<updater><version>{0}</version><required>{1}</required><url>{2}</url></updater>",
                            args[2], new Version(ctx.Request.QueryString["v"]) < new Version(args[4]) ? 1 : 0, System.Security.SecurityElement.Escape(args[3]));
                    else
                        throw new FileNotFoundException("Caminho desconhecido: " + ctx.Request.Url.AbsolutePath);
                }
                catch (Exception err)
                {
                    ctx.Response.StatusCode = 500;
                    resposta = err.Message;
                }
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + " " + ctx.Response.StatusCode + " " + resposta);
                byte[] corpo = Encoding.UTF8.GetBytes(resposta);
                ctx.Response.KeepAlive = false;
                ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                ctx.Response.Close();
            }
        }


        /// <summary>
        /// Guarda o arquivo do corpo multipart que WebClient.UploadFile envia, com o nome do
        /// cabeçalho fileName; o tamanho guardado tem de ser o do cabeçalho fileSize.
        /// </summary>
        static string Receber(HttpListenerRequest req, string pasta)
        {
            MemoryStream ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            byte[] corpo = ms.ToArray();
            // Latin1 mapeia cada byte num caractere, então os índices do texto são os dos bytes.
            string texto = Encoding.GetEncoding("ISO-8859-1").GetString(corpo);
            string limite = "--" + req.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
            int inicio = texto.IndexOf("\r\n\r\n", texto.IndexOf(limite)) + 4;
            int fim = texto.LastIndexOf("\r\n" + limite);
            string nome = Path.GetFileName(req.Headers["fileName"].TrimStart('/', '\\'));
            File.WriteAllBytes(Path.Combine(pasta, nome), corpo.Skip(inicio).Take(fim - inicio).ToArray());
            if ((fim - inicio).ToString() != req.Headers["fileSize"])
                throw new InvalidDataException("Tamanho recebido " + (fim - inicio) + " difere de fileSize " + req.Headers["fileSize"]);
            return "Recebido " + nome;
        }
    }
}
