using System;
using System.Net;
using System.Xml.Linq;

namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// Defines the ImageServer data structure
    /// </summary>
    public class ImageServer
    {
        /// <summary>
        /// Initializes a new instance of the ImageServer class with a name.
        /// If direct URL, this is the entire URL of the server.  
        /// Else, the name is used to query
        /// web service for the IP address of the server.
        /// </summary>
        /// <param name="name">If direct URL, the entire URL of the server, otherwise, the server name.</param>
        /// <param name="isDirectUrl">True specifies the server name given is a direct URL.</param>
        public ImageServer(String name, bool isDirectUrl)
        {
            Name = isDirectUrl ? name.TrimEnd(new char[] { '/' }) : name;
            IsDirectUrl = isDirectUrl;
        }

        /// <summary>
        /// Initializes a new instance of the ImageServer class with an Xml element
        /// </summary>
        /// <param name="imageServer">The xml element that contains the image server configuration</param>
        public ImageServer(XElement imageServer)
        {
            // Explicit XElement casts give null for a missing child element instead of throwing,
            // so Name, Type and Domain may be null.
            Name = (string) imageServer.Element("Name");
            Type = (string) imageServer.Element("Type");
            Domain = (string) imageServer.Element("Domain");
        }

        public bool Resolved;
        public bool IsDirectUrl;

        public string Domain;
        public string Name;
        public string IPAddress;
        public string Port;
        public string Type;

        /// <summary>
        /// The URL base address with scheme: "http://<ip/web-url>:<port>"
        /// </summary>
        public string BaseAddressAndScheme
        {
            get
            {
                return IsDirectUrl ? Name : (Uri.UriSchemeHttp + Uri.SchemeDelimiter + IPAddress + ":" + Port);
            }
        }

        /// <summary>
        /// Resolved is set only here, and the call replaces any earlier address and port.
        /// </summary>
        public void Resolve(string ipAddress, string port)
        {
            IPAddress = ipAddress;
            Port = port;
            Resolved = true;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
