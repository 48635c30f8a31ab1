/*
 * Drives the web server settings page, signed in as admin, and checks both the printed screen and
 * the XML files the target writes under webservers. Session rewrites the Application server's
 * Listen port to a free port, so tests read that value back with ListenPort instead of assuming
 * one. Changes are collected on the page and saved only through Apply, which waits until the Apply
 * button is disabled again. Tests cover port validation, SSL certificates, turning servers off and
 * on, virtual hosts and certificate signing requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace FrontEnd.Tests
{
    public sealed class WebServerSettingsTests : IDisposable
    {
        private readonly Session _session = new Session("NationalInstruments.Web.WebServerConfig", "WebServerSettingsPage", "admin admin");

        public void Dispose()
        {
            _session.Dispose();
        }

        private XElement Config(string server)
        {
            return XElement.Load(System.IO.Path.Combine(_session.Data, "webservers", server + ".xml"));
        }

        private string ListenPort(string server)
        {
            // Reads GlobalDirectives/Ports/Listen, the element Session replaced with a free port
            // for every server except System.
            return Config(server).Element("GlobalDirectives").Element("Ports").Element("Listen").Value;
        }

        private void Apply()
        {
            _session.Do("click ApplyButton");
            // The Apply button turns disabled again once nothing is left to apply, so seeing it
            // disabled means the target has stored the changes; this waits up to 5 s.
            Assert.True(_session.Until(() => _session.Screen.Contains("Button #ApplyButton \"Apply Changes\" (disabled)"), 5000));
        }

        [Fact]
        public void OpeningThePageShowsTheServersAndTheOpenRequests()
        {
            string screen = _session.Screen;
            Assert.Contains("TextBox #SystemPortTextBox \"8080\"", screen);
            Assert.Contains("CheckBox #SystemSslEnabledCheckBox \"Enable SSL\" [ ]", screen);
            // The expected port comes from the file because Session chose a free one at start.
            Assert.Contains("TextBox #AppPortTextBox \"" + ListenPort("Application") + "\"", screen);
            Assert.Contains("CheckBox #AppEnabledCheckBox [x]", screen);
            // Grid rows print their cells joined by " | "; the Reports host of the Application
            // server listens on 8090.
            Assert.Contains("DataGridRow \"Reports | 8090 | False\"", screen);
            Assert.Contains("DataGridRow \"target.example.local | /ssl/csrs/1.csr\"", screen);
            Assert.Contains("Button #ApplyButton \"Apply Changes\" (disabled)", screen);
        }

        [Fact]
        public void APageOpensOverAHostWithoutSslElementAndAKeyOnlyRequest()
        {
            // Adds to System.xml a virtual host with no SSL element and a request described only
            // by a key file, to show that the page still opens and reads both.
            using (Session session = new Session("NationalInstruments.Web.WebServerConfig", "WebServerSettingsPage", "admin admin", data =>
            {
                string system = System.IO.Path.Combine(data, "webservers", "System.xml");
                XElement config = XElement.Load(system);
                config.Add(new XElement("VirtualHost", new XAttribute("HostIP", "*"), new XAttribute("HostPort", "8085"), new XAttribute("HostName", "Plain")));
                config.Save(system);
                // A request description is written as KEY=VALUE lines separated by CRLF.
                File.WriteAllText(System.IO.Path.Combine(data, "webservers", "csrs", "2.txt"), "HandleNumber=csr-2\r\nFilename=/ssl/csrs/2.key\r\nCommonName=key.example.local\r\nCountryName=FR\r\n");
            }))
            {
                Assert.Contains("TextBox #SystemPortTextBox \"8080\"", session.Screen);
                session.Do("select OpenCsrsGrid key.example.local");
                Assert.Contains("TextBlock #CsrCountryText \"FR\"", session.Screen);
            }
        }

        [Fact]
        public void SystemPortAndSslAreAppliedAndBadPortsRefused()
        {
            _session.Do("type SystemPortTextBox 70000");
            // 70000 is above 65535, so the box shows the range error and Apply stays disabled.
            Assert.Contains("TextBox #SystemPortTextBox \"70000\" (error: Invalid ports specified, valid port values are from 1 to 65535.)", _session.Screen);
            Assert.Contains("Button #ApplyButton \"Apply Changes\" (disabled)", _session.Screen);
            // The Application server's own port counts as taken, so the System port may not reuse
            // it.
            _session.Do("type SystemPortTextBox " + ListenPort("Application"));
            Assert.Contains("(error: That port is already in use for another virtual host. Please enter another value.)", _session.Screen);
            Assert.Contains("Button #ApplyButton \"Apply Changes\" (disabled)", _session.Screen);

            _session.Do("type SystemPortTextBox 8088");
            _session.Do("check SystemSslEnabledCheckBox");
            // Enabling SSL without a certificate keeps Apply disabled until one is chosen.
            Assert.Contains("Button #ApplyButton \"Apply Changes\" (disabled)", _session.Screen);
            _session.Do("select SystemCertificateComboBox Target Certificate");
            Assert.Contains("Button #ApplyButton \"Apply Changes\"\n", _session.Screen);
            // 443 is the port of the System server's SSL host, so it is refused as well.
            _session.Do("type SystemPortTextBox 443");
            Assert.Contains("TextBox #SystemPortTextBox \"443\" (error: That port is already in use", _session.Screen);
            _session.Do("type SystemPortTextBox 8088");
            Apply();
            XElement config = Config("System");
            Assert.Equal("8088", ListenPort("System"));
            // The SSL settings belong to the System virtual host named "SSL", which keeps port 443
            // and gains the chosen certificate's path.
            XElement ssl = config.Elements("VirtualHost").Single(host => (string)host.Attribute("HostName") == "SSL");
            Assert.Equal("443", (string)ssl.Attribute("HostPort"));
            Assert.Equal("true", (string)ssl.Element("SSL").Attribute("Enabled"));
            Assert.Equal("/ssl/certificates/target.crt", (string)ssl.Element("SSL").Element("Certificate").Attribute("Path"));
        }

        [Fact]
        public void AnApplicationServerIsTurnedOffAndOnAndItsPortChanged()
        {
            string servers = System.IO.Path.Combine(_session.Data, "webservers", "servers.xml");
            // Reads the Application entry's Enabled attribute from servers.xml on each call, so it
            // shows the state after the latest Apply.
            Func<string> enabled = () => (string)XElement.Load(servers).Elements("Server").Single(s => (string)s.Attribute("Name") == "Application").Attribute("Enabled");
            _session.Do("uncheck AppEnabledCheckBox");
            Apply();
            Assert.Equal("false", enabled());
            _session.Do("check AppEnabledCheckBox");
            _session.Do("type AppPortTextBox 8097");
            // A host added to a server that has changes already leaves them to be applied.
            _session.Do("click AddVirtualHostButton");
            Apply();
            Assert.Equal("true", enabled());
            Assert.Equal("8097", ListenPort("Application"));
            // The Application server ends with two virtual hosts: Reports and the one just added.
            Assert.Equal(2, Config("Application").Elements("VirtualHost").Count());
        }

        [Fact]
        public void VirtualHostsAreAddedChangedAndRemoved()
        {
            _session.Do("click AddVirtualHostButton");
            // A new host gets the default name NewVirtualHost before it is renamed.
            Assert.Contains("DataGridRow \"NewVirtualHost | ", _session.Screen);
            _session.Do("select VirtualHostsGrid NewVirtualHost");
            _session.Do("type HostNameTextBox Archive");
            _session.Do("type HostPortTextBox 8090");
            // 8090 is already taken by Reports, so the port is refused until another is typed.
            Assert.Contains("TextBox #HostPortTextBox \"8090\" (error: That port is already in use for another virtual host. Please enter another value.)", _session.Screen);
            _session.Do("type HostPortTextBox 8095");
            _session.Do("check HostSslEnabledCheckBox");
            _session.Do("select HostCertificateComboBox Test Certificate");
            // With HTTP off, the only SSL host keeps its SSL.
            _session.Do("uncheck AppHttpEnabledCheckBox");
            Assert.Contains("CheckBox #HostSslEnabledCheckBox [x] (disabled)", _session.Screen);
            _session.Do("check AppHttpEnabledCheckBox");
            _session.Do("select VirtualHostsGrid Reports");
            // Removing Reports leaves the renamed host as the only one, which the Single call
            // below relies on.
            _session.Do("click RemoveVirtualHostButton");
            Assert.DoesNotContain("Reports", _session.Screen);
            Apply();
            XElement host = Config("Application").Elements("VirtualHost").Single();
            Assert.Equal("Archive", (string)host.Attribute("HostName"));
            Assert.Equal("8095", (string)host.Attribute("HostPort"));
            Assert.Equal("true", (string)host.Element("SSL").Attribute("Enabled"));
            Assert.Equal("/ssl/certificates/test.crt", (string)host.Element("SSL").Element("Certificate").Attribute("Path"));
        }

        [Fact]
        public void ACertificateSigningRequestIsCreatedWithItsFields()
        {
            _session.Do("type NewCsrCommonName logger.example.local");
            _session.Do("type NewCsrCountryName US");
            // The ampersand must reach the stored request field unchanged, as the organization
            // text checked below shows.
            _session.Do("type NewCsrOrganizationName Test & Lab");
            _session.Do("type NewCsrSubjectAltName logger.example.local");
            _session.Do("click CreateCsrButton");
            // The new request takes the next number after the existing request 1, giving
            // /ssl/csrs/2.csr and a 2.txt description file.
            Assert.Contains("DataGridRow \"logger.example.local | /ssl/csrs/2.csr\"", _session.Screen);
            _session.Do("select OpenCsrsGrid logger.example.local");
            Assert.Contains("TextBlock #CsrCountryText \"US\"", _session.Screen);
            Assert.Contains("TextBlock #CsrOrganizationText \"Test & Lab\"", _session.Screen);
            // Text joins the box's continued lines, so both the first and last PEM lines of the
            // request can be checked.
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", _session.Text("CsrTextBox"));
            Assert.EndsWith("-----END CERTIFICATE REQUEST-----", _session.Text("CsrTextBox"));
            Assert.True(File.Exists(System.IO.Path.Combine(_session.Data, "webservers", "csrs", "2.txt")));
        }
    }
}
