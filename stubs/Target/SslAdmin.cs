// Stand-in for the target's SSL administration (LVWSSslAdmin) and the parts of the System web
// server's administration that the web server settings read, from the data folder's webservers/:
// certificates.xml (the installed certificates and their keys) and csrs/ (a file an open
// certificate signing request, in the text form the details call answers; a key-only entry has
// no PEM).
//   GET /LVWSSysAdmin/TargetOS          the OS attribute of servers.xml
//   GET /LVWSSslAdmin/certificates      certificates.xml
//   GET /LVWSSslAdmin/open_csrs         Count=N, then for each: RequestInstance=i, HandleString=csr-N,
//                                       CommonName, RequestPath (lines end in CRLF)
//   GET /LVWSSslAdmin/open_csrs/N       the request's fields, then its PEM, then a line END that
//                                       closes the reply
//   POST /LVWSSslAdmin/open_csrs        makes a request from the posted fields (a new RSA key)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Target
{
    public partial class TargetServer
    {
        private string CsrFolder
        {
            get { return Path.Combine(DataFolder, "webservers", "csrs"); }
        }

        private bool ServeSslAdmin(HttpListenerContext context, string path)
        {
            HttpListenerRequest request = context.Request;
            if (path == "/LVWSSysAdmin/TargetOS")
            {
                Answer(context, 200, (string)Servers().Root.Attribute("OS") ?? "");
                return true;
            }
            if (path == "/LVWSSslAdmin/certificates")
            {
                Answer(context, 200, File.ReadAllText(Path.Combine(DataFolder, "webservers", "certificates.xml")), "text/xml");
                return true;
            }
            if (!path.StartsWith("/LVWSSslAdmin/open_csrs"))
            {
                return false;
            }
            Directory.CreateDirectory(CsrFolder);
            List<int> handles = Directory.GetFiles(CsrFolder, "*.txt").Select(f => int.Parse(Path.GetFileNameWithoutExtension(f), CultureInfo.InvariantCulture)).OrderBy(h => h).ToList();
            if (request.HttpMethod == "POST")
            {
                if (!PermissionsOf(SessionUser(request)).Contains("ManageWebServer"))
                {
                    Answer(context, 403, "Forbidden");
                    return true;
                }
                int handle = handles.Count == 0 ? 1 : handles.Last() + 1;
                File.WriteAllText(Path.Combine(CsrFolder, handle + ".txt"), NewCsr(handle, ParseForm(ReadBody(request))));
                Answer(context, 200, "HandleString=csr-" + handle);
                return true;
            }
            string[] parts = path.TrimEnd('/').Split('/');
            if (parts.Length == 4)
            {
                string file = Path.Combine(CsrFolder, Path.GetFileName(parts[3]) + ".txt");
                if (!File.Exists(file))
                {
                    Answer(context, 404, "No such request");
                    return true;
                }
                Answer(context, 200, File.ReadAllText(file) + "END\r\n");
                return true;
            }
            StringBuilder list = new StringBuilder("Count=" + handles.Count + "\r\n");
            for (int i = 0; i < handles.Count; i++)
            {
                Dictionary<string, string> fields = CsrFields(File.ReadAllText(Path.Combine(CsrFolder, handles[i] + ".txt")));
                list.Append("RequestInstance=" + (i + 1) + "\r\nHandleString=csr-" + handles[i] + "\r\nCommonName=" + fields["CommonName"]
                    + "\r\nRequestPath=" + fields["Filename"] + "\r\n");
            }
            Answer(context, 200, list.ToString());
            return true;
        }

        private static Dictionary<string, string> CsrFields(string text)
        {
            return text.Split("-----BEGIN")[0].Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
        }

        private static string NewCsr(int handle, Dictionary<string, string> form)
        {
            string[] names = { "CommonName", "CountryName", "StateOrProvinceName", "LocalityName", "OrganizationName", "OrganizationalUnitName", "SubjectAltName" };
            string[] attributes = { "CN", "C", "ST", "L", "O", "OU" };
            X500DistinguishedName subject = new X500DistinguishedName(string.Join(", ", attributes
                .Select((attribute, i) => form.GetValueOrDefault(names[i], "").Trim().Length == 0 ? null : attribute + "=" + form[names[i]].Trim().Replace(",", "\\,"))
                .Where(part => part != null)));
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest certificateRequest = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (form.GetValueOrDefault("SubjectAltName", "").Trim().Length > 0)
                {
                    SubjectAlternativeNameBuilder alternative = new SubjectAlternativeNameBuilder();
                    alternative.AddDnsName(form["SubjectAltName"].Trim());
                    certificateRequest.CertificateExtensions.Add(alternative.Build());
                }
                StringBuilder text = new StringBuilder("HandleNumber=csr-" + handle + "\r\nFilename=/ssl/csrs/" + handle + ".csr\r\n");
                foreach (string name in names)
                {
                    text.Append(name + "=" + form.GetValueOrDefault(name, "") + "\r\n");
                }
                return text + certificateRequest.CreateSigningRequestPem() + "\n";
            }
        }
    }
}
