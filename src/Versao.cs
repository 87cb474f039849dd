/*
 * Queries an update server whose address is the UpdateServer setting formatted with the current
 * version, and reads fields from the returned updater XML. Each reader makes its own request,
 * loads the whole response and selects one node under /updater, so reading all three fields costs
 * three requests.
 */
using System.Net;
using System.IO;
using System.Xml;
using System.Configuration;
namespace Gartelio.SGP.LeitordeProvas
{
    public static class Versao
    {

        /// <summary>
        /// Returns the open response stream; the response is not disposed, so the caller closes
        /// the stream to release it.
        /// </summary>
        public static Stream GetVersionData(string version)
        {
            var request = WebRequest.Create(string.Format(ConfigurationManager.AppSettings["UpdateServer"], version));

  
            var response = request.GetResponse();
            return response.GetResponseStream();
        }

        public static string GetVersion(string currentVersion)
        {
            var stream = GetVersionData(currentVersion);

            var xml = new XmlDocument();
            // A null resolver keeps XmlDocument from fetching external DTDs or entities referenced
            // by the response.
            xml.XmlResolver = null;
            xml.Load(stream);
            stream.Close();

            // If the node is absent, SelectSingleNode returns null and reading InnerText throws
            // NullReferenceException; the same holds for the other readers.
            var versionNode = xml.SelectSingleNode("/updater/version");
            return versionNode.InnerText;
        }

        public static bool GetRequired(string currentVersion)
        {
            var stream = GetVersionData(currentVersion);

            var xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(stream);
            stream.Close();

            var requiredNode = xml.SelectSingleNode("/updater/required");
            string Requerido = requiredNode.InnerText;

            // Only the exact text 1 means required; 0, true, an empty node or surrounding
            // whitespace all give false.
            if (Requerido == "1")
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        public static string GetUrl(string currentVersion)
        {
            var stream = GetVersionData(currentVersion);

            var xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(stream);
            stream.Close();

            var urlNode = xml.SelectSingleNode("/updater/url");
            return urlNode.InnerText;
        }
    }
}
