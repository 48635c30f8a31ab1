/*
 * Groups what is known about one server: its name, authenticator, API key and SSL settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using NationalInstruments.Security.Authentication.Client;

namespace WebServicesManagement.Models
{
    public class ApplicationServer
    {
        public ApplicationServer(string name)
        {
            Name = name;
        }
        public string Name { get; set; }
        
        /// <summary>
        /// Read straight from Auth, so Auth must be set before BaseUri is used.
        /// </summary>
        public Uri BaseUri { get { return Auth.Host; } }

        public NIAuthenticator Auth { get; set; }

        public WSAPIKey WSAPIKey { get; set; }

        public bool IsSSLAvailable { get; set; }
        public int SSLPort { get; set; }
    }
}
