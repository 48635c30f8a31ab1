/*
 * Maps the web server's configuration XML to objects with XmlSerializer and back: Deserialize
 * reads a WebServerConfig document from a string, and Serialize writes the object graph out again.
 * The root carries a ServerName attribute, the global Listen port and one VirtualHost element per
 * host, each with address, port, name, a removal flag and SSL certificate paths.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace NationalInstruments.Web.WebServerConfig.Models
{
    /// <summary>
    /// A web server's configuration, as the server's config XML (&lt;WebServerConfig&gt;) holds it.
    /// </summary>
    [XmlRoot("WebServerConfig")]
    public class WebServerConfigModel
    {
        /// <summary>
        /// One serializer is built once and shared by both methods.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(WebServerConfigModel));

        [XmlAttribute]
        public string ServerName { get; set; }

        public WebServerConfigGlobalDirectives GlobalDirectives { get; set; }

        /// <summary>
        /// Each VirtualHost element sits directly under the root, with no wrapping element.
        /// </summary>
        [XmlElement("VirtualHost")]
        public WebServerConfigVirtualHost[] VirtualHost { get; set; }

        public static WebServerConfigModel Deserialize(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (WebServerConfigModel)Serializer.Deserialize(reader);
            }
        }

        public string Serialize()
        {
            // StringWriter reports UTF-16 by default, so the declaration would say utf-16; this
            // writer makes it say utf-8, though the result is still a .NET string.
            using (StringWriter writer = new Utf8StringWriter())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
    }

    public class WebServerConfigGlobalDirectives
    {
        public WebServerConfigGlobalDirectivesPorts Ports { get; set; }
    }

    public class WebServerConfigGlobalDirectivesPorts
    {
        public WebServerConfigGlobalDirectivesPortsListen Listen { get; set; }
    }

    public class WebServerConfigGlobalDirectivesPortsListen
    {
        /// <summary>
        /// The port is the element's text: a Listen element holding 8080 gives Value 8080.
        /// </summary>
        [XmlText]
        public int Value { get; set; }

        [XmlAttribute]
        public bool Enabled { get; set; }

        /// <summary>
        /// XmlSerializer's Specified pattern: while false, Enabled is left out on writing; reading
        /// sets it true when the attribute is present.
        /// </summary>
        [XmlIgnore]
        public bool EnabledSpecified { get; set; }
    }

    public class WebServerConfigVirtualHost
    {
        [XmlAttribute]
        public string HostIP { get; set; }

        [XmlAttribute]
        public int HostPort { get; set; }

        [XmlAttribute]
        public string HostName { get; set; }

        [XmlAttribute]
        public bool Remove { get; set; }

        /// <summary>
        /// Same pattern for Remove: the attribute is written only while this is true.
        /// </summary>
        [XmlIgnore]
        public bool RemoveSpecified { get; set; }

        public WebServerConfigVirtualHostSSL SSL { get; set; }
    }

    public class WebServerConfigVirtualHostSSL
    {
        [XmlAttribute]
        public bool Enabled { get; set; }

        public WebServerConfigVirtualHostSSLCertificate Certificate { get; set; }

        public WebServerConfigVirtualHostSSLCertificateKey CertificateKey { get; set; }
    }

    public class WebServerConfigVirtualHostSSLCertificate
    {
        [XmlAttribute]
        public string Path { get; set; }
    }

    public class WebServerConfigVirtualHostSSLCertificateKey
    {
        [XmlAttribute]
        public string Path { get; set; }
    }
}
