/*
 * Wraps an SMS web API. Each call builds a URI from Constants with URL-encoded credentials, sends
 * either a GET or a form POST, and parses the XML reply into an XmlDocument, DataSet, bool or
 * number. The generator methods build request XML through the shared CreateNode helper, and
 * SendData, GetReplies and GetStatus pass that XML through EncodeXML before posting it. So a
 * caller builds the XML first and then sends it. Nothing here catches exceptions, so network and
 * XML parsing failures reach the caller.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Tools.Excel;

namespace SMSExpress
{
    static class BusinessLogic
    {
        /// <summary>
        /// Reads the first child of call_result and parses the data element only when that text is
        /// exactly "True", a case-sensitive match. Any other reply returns 0, so 0 can mean a
        /// failed call or a zero balance. If call_result is absent, SelectSingleNode returns null
        /// and the next access throws NullReferenceException.
        /// </summary>
        public static Int64 GetCredits(String userName, String password)
        {
            // Create XmlDocument to get replyn xml
            XmlDocument xmlDoc = new XmlDocument();
            Int64 credits = 0;
            String result = "";
            // Encoding keeps an '&' or '=' in a password from splitting the query; for example
            // "a&b" is sent as "a%26b".
            String uri = Constants.URIGetCredits + "&username=" + HttpUtility.UrlEncode(userName) + "&password=" + HttpUtility.UrlEncode(password);

            // Call REST API
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // The server may reply with gzip or deflate, and the stream is decompressed before
            // XmlDocument reads it.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            // The reply is fully loaded inside the using block, so disposing the response
            // afterwards loses nothing.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Load the reply xml
                xmlDoc.Load(response.GetResponseStream());
            }

            // Check if the call is successfull
            result = xmlDoc.DocumentElement.SelectSingleNode("call_result").ChildNodes[0].InnerText;
            if (result == "True")
            {
                // The data text must parse as an Int32 and is then widened to Int64; non-numeric
                // text throws FormatException.
                credits = Convert.ToInt32(xmlDoc.DocumentElement.SelectSingleNode("data").InnerText);
            }

            // Return credits
            return credits;
        }

        /// <summary>
        /// Sends the same credentials query as GetCredits but returns only call_result.
        /// Convert.ToBoolean accepts "True" or "false" in any case and throws FormatException on
        /// any other text.
        /// </summary>
        public static bool Login(String userName, String password)
        {
            // Create XmlDocument to get replyn xml
            XmlDocument xmlDoc = new XmlDocument();
            String uri = Constants.URILogin + "&username=" + HttpUtility.UrlEncode(userName) + "&password=" + HttpUtility.UrlEncode(password);

            // Call REST API
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Load the reply xml
                xmlDoc.Load(response.GetResponseStream());
            }

            // Return call_result
            bool result = Convert.ToBoolean(xmlDoc.DocumentElement.SelectSingleNode("call_result").ChildNodes[0].InnerText);
            return result;
        }

        /// <summary>
        /// Puts every argument in the query string and returns the whole reply document unparsed,
        /// so the caller reads the outcome.
        /// </summary>
        public static XmlDocument SendSMSToOne(String userName, String password, String phoneNumber, String message)
        {
            // Create XmlDocument to get replyn xml
            XmlDocument xmlDoc = new XmlDocument();
            String uri = Constants.URISendSingle + "&username=" + HttpUtility.UrlEncode(userName) + "&password=" + HttpUtility.UrlEncode(password);
            // The message travels as data1; UrlEncode turns spaces into '+'.
            uri += "&numto=" + HttpUtility.UrlEncode(phoneNumber) + "&data1=" + HttpUtility.UrlEncode(message);

            // Call REST API
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Load the reply xml
                xmlDoc.Load(response.GetResponseStream());
            }

            // Return the reply xml
            return xmlDoc;
        }

        /// <summary>
        /// rawXML is expected to be GenerateXML output. EncodeXML reparses it, so malformed XML
        /// throws XmlException before any request is made.
        /// </summary>
        public static DataSet SendData(String userName, String password, string rawXML)
        {
            // Create dataset to get reply xml
            DataSet ds = new DataSet();

            string encodedXML = EncodeXML(rawXML);
            String uri = Constants.URISendData + "&username=" + HttpUtility.UrlEncode(userName) + "&password=" + HttpUtility.UrlEncode(password);

            // Call REST API
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "application/xml";
            // The encoded body is pure ASCII, and StreamWriter writes UTF-8 by default, so the
            // character count equals the byte count the server reads.
            request.ContentLength = encodedXML.Length;

            // Disposing the writer flushes and closes the request stream, which must happen before
            // GetResponse.
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(encodedXML);
            }

            // ReadXml infers tables from the reply's element structure, so the table names depend
            // on the reply.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Load the reply xml
                ds.ReadXml(response.GetResponseStream());
            }

            return ds;
        }

        /// <summary>
        /// Same POST flow as SendData against the replies endpoint; inputXML is expected from
        /// GenerateInputXML.
        /// </summary>
        public static DataSet GetReplies(String userName, String password, string inputXML)
        {
            // Create dataset to get reply xml
            DataSet ds = new DataSet();

            string encodedXML = EncodeXML(inputXML);
            String uri = Constants.URIReceiveData + "&username=" + HttpUtility.UrlEncode(userName) + "&password=" + HttpUtility.UrlEncode(password);

            // Call REST API
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "application/xml";
            request.ContentLength = encodedXML.Length;

            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(encodedXML);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Load the reply xml
                ds.ReadXml(response.GetResponseStream());
            }

            return ds;
        }

        /// <summary>
        /// Same POST flow against the sent endpoint, fed by GenerateInputXMLForStatus.
        /// </summary>
        public static DataSet GetStatus(String userName, String password, string inputXML)
        {
            // Create dataset to get reply xml
            DataSet ds = new DataSet();

            string encodedXML = EncodeXML(inputXML);
            String uri = Constants.URIGetStatus + "&username=" + HttpUtility.UrlEncode(userName) + "&password=" + HttpUtility.UrlEncode(password);

            // Call REST API
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "application/xml";
            request.ContentLength = encodedXML.Length;

            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(encodedXML);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Load the reply xml
                ds.ReadXml(response.GetResponseStream());
            }

            return ds;
        }

        /// <summary>
        /// Builds a reply/settings request with fixed values: id 0, max_recs 1000 and three
        /// returned columns.
        /// </summary>
        public static string GenerateInputXML()
        {
            // Create XmlWriterSetting to format XML results.
            XmlWriterSettings settings = new XmlWriterSettings();
            // Indentation is only cosmetic: EncodeXML loads the text with default whitespace
            // handling, so OuterXml drops it.
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;

            StringWriter stringWriter = new StringWriter();

            // Neither reply nor settings is ended explicitly; disposing the XmlWriter closes them.
            // The string is read only after the using block, so the output is complete.
            using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
            {
                // Build input XML
                writer.WriteStartElement("reply");
                writer.WriteStartElement("settings");

                // Add element nodes
                CreateNode("id", "0", writer);
                CreateNode("max_recs", "1000", writer);
                CreateNode("cols_returned", "numfrom,receiveddata,received", writer);
                CreateNode("date_format", "dd-MMM-yyyy HH:mm:ss", writer);
            }

            // Return the output xml
            return stringWriter.ToString();
        }

        /// <summary>
        /// Same shape as GenerateInputXML, but with root sent and status columns, for GetStatus.
        /// </summary>
        public static string GenerateInputXMLForStatus()
        {
            // Create XmlWriterSetting to format XML results.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;

            StringWriter stringWriter = new StringWriter();

            using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
            {
                // Build input XML
                writer.WriteStartElement("sent");
                writer.WriteStartElement("settings");

                // Add element nodes
                CreateNode("id", "0", writer);
                CreateNode("max_recs", "1000", writer);
                CreateNode("cols_returned", "eventid,customerid,numto,status", writer);
                CreateNode("date_format", "dd-MMM-yyyy HH:mm:ss", writer);
            }

            // Return the output xml
            return stringWriter.ToString();
        }

        /// <summary>
        /// Writes a senddata root holding one settings block of flags and defaults, followed by one
        /// entries element per ListViewItem.
        /// </summary>
        public static string GenerateXML(String from, ListViewItem[] entries, string type, string flash, string deliverDate, string deliverTime)
        {
            // Create XmlWriterSetting to format XML results.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;

            StringWriter stringWriter = new StringWriter();

            using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
            {
                // Build input XML
                writer.WriteStartElement("senddata");
                writer.WriteStartElement("settings");

                // Add element nodes
                CreateNode("live", "True", writer);
                CreateNode("return_credits", "True", writer);
                CreateNode("return_msgs_credits_used", "True", writer);
                CreateNode("return_msgs_success_count", "True", writer);
                CreateNode("return_msgs_failed_count", "True", writer);
                CreateNode("return_entries_success_status", "True", writer);
                CreateNode("return_entries_failed_status", "True", writer);
                CreateNode("default_senderid", from, writer);
                CreateNode("default_date", deliverDate, writer);
                CreateNode("default_time", deliverTime, writer);
                // Takes the date and time from the local clock when the XML is built. The month
                // abbreviation follows the current culture.
                CreateNode("default_curdate", DateTime.Today.ToString("dd/MMM/yyyy"), writer);
                CreateNode("default_curtime", DateTime.Now.ToString("HH:mm"), writer);
                CreateNode("default_data1", "", writer);
                CreateNode("default_data2", "", writer);
                // default_flash is always False, while each entry carries the caller's flash
                // value.
                CreateNode("default_flash", "False", writer);
                CreateNode("default_type", type, writer);

                // Settings is closed here so each entries element becomes its sibling under
                // senddata; senddata itself is closed when the writer is disposed.
                writer.WriteEndElement();

                // Add entries
                foreach (ListViewItem row in entries)
                {
                    // Column 0 is the phone number and column 1 the message; a row with fewer than
                    // two subitems throws ArgumentOutOfRangeException. An empty array yields
                    // settings only.
                    AddEntries(from, row.SubItems[0].Text, row.SubItems[1].Text, flash, type, deliverTime, writer);
                }
            }

            // Return the output xml
            return stringWriter.ToString();
        }

        /// <summary>
        /// A new GUID is used as customerid on every call, so even identical rows get distinct ids.
        /// The entry carries a time but no date of its own.
        /// </summary>
        public static void AddEntries(String from, String phone, String message, string flash, string type, string deliverTime, XmlWriter writer)
        {
            writer.WriteStartElement("entries");

            // Add element nodes
            CreateNode("numto", phone, writer);
            CreateNode("customerid", Guid.NewGuid().ToString(), writer);
            CreateNode("senderid", from, writer);
            CreateNode("time", deliverTime, writer);
            CreateNode("data1", message, writer);
            CreateNode("data2", "", writer);
            CreateNode("flash", flash, writer);
            CreateNode("type", type, writer);

            writer.WriteEndElement();
        }

        static void CreateNode(String nodeName, String nodeValue, XmlWriter writer)
        {
            writer.WriteStartElement(nodeName);
            // WriteString escapes characters such as '<' and '&', so message text cannot alter the
            // element structure.
            writer.WriteString(nodeValue);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reloads the XML into its compact OuterXml form and URL-encodes it as ISO-8859-1. For
        /// example, 'é' becomes %e9, and characters outside Latin-1 fall back to '?'.
        /// </summary>
        public static string EncodeXML(string xmlString)
        {
            Encoding iso = Encoding.GetEncoding("iso-8859-1");
            XmlDocument xmlDocResult = new XmlDocument();

            xmlDocResult.LoadXml(xmlString);
            string resultXml = xmlDocResult.OuterXml;

            // For example, "<a>x y</a>" becomes "xmldata=%3ca%3ex+y%3c%2fa%3e", a single form
            // field.
            string encodedXML = string.Format("xmldata={0}", HttpUtility.UrlEncode(resultXml, iso));

            return encodedXML;
        }
    }
}
