using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldeDor.Tests
{
    /// <summary>
    /// Calls the running service as its clients do (SOAP 1.1), and reaches its databases and folders.
    /// </summary>
    static class Service
    {
        static readonly XNamespace Ns = "CaldeDor";
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        public static readonly string Url =
            "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CALDEDOR_PORT") ?? "8085") + "/Service1.asmx";

        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Posts a SOAP request; returns the method's result element (null when the result is null).</summary>
        public static XElement Call(string method, params object[] nameValues)
        {
            XElement body = new XElement(Ns + method);
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                object value = nameValues[i + 1];
                if (value is DataTable dt)
                    body.Add(new XElement(Ns + (string)nameValues[i], ToXml(dt).Elements()));
                else
                    body.Add(new XElement(Ns + (string)nameValues[i], value));
            }
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            string envelope = new XElement(soap + "Envelope", new XElement(soap + "Body", body)).ToString();
            var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
            request.Headers.Add("SOAPAction", "\"CaldeDor/" + method + "\"");
            HttpResponseMessage response = Http.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, text);
            return XDocument.Parse(text).Descendants(Ns + method + "Result").FirstOrDefault();
        }

        /// <summary>A DataTable as the WSDL sends it: its XML schema, then its diffgram.</summary>
        static XElement ToXml(DataTable dt)
        {
            StringWriter schema = new StringWriter(), diffgram = new StringWriter();
            dt.WriteXmlSchema(schema);
            dt.WriteXml(diffgram, XmlWriteMode.DiffGram);
            return new XElement("t", XElement.Parse(schema.ToString()), XElement.Parse(diffgram.ToString()));
        }

        /// <summary>Reads a DataSet or DataTable result; null when the service returned null.</summary>
        public static DataSet Tables(XElement result)
        {
            XElement schema = result?.Elements().FirstOrDefault(e => e.Name.LocalName == "schema");
            if (schema == null) return null;
            DataSet ds = new DataSet();
            ds.ReadXmlSchema(schema.CreateReader());
            ds.ReadXml(result.Elements().First(e => e.Name.LocalName == "diffgram").CreateReader(), XmlReadMode.DiffGram);
            return ds;
        }

        /// <summary>Runs SQL on one of the service's databases, with the connection string of its Web.config.</summary>
        public static object Sql(string connectionName, string sql, params object[] nameValues)
        {
            string conn = XDocument.Load(Path.Combine(Root, "src", "CaldeDor", "Web.config"))
                .Descendants("add").First(e => (string)e.Attribute("name") == connectionName).Attribute("connectionString").Value;
            using (MySqlConnection c = new MySqlConnection(conn))
            using (MySqlCommand cmd = new MySqlCommand(sql, c))
            {
                for (int i = 0; i < nameValues.Length; i += 2) cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        public static object Consul(string sql, params object[] nameValues) => Sql("MySQLConsulConnString", sql, nameValues);

        public static object WebMail(string sql, params object[] nameValues) => Sql("MySQLWebMailConnString", sql, nameValues);

        /// <summary>A folder of the service's INI file (key dir, err, arx, potv or annul), made when missing.</summary>
        public static string Folder(string key)
        {
            string path = new IniFile(Path.Combine(Root, "run", "c:", "MyKU.ini")).IniReadValue("path", key).TrimEnd('\\').Replace('\\', '/');
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
