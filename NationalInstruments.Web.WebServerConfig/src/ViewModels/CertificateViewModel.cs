using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    /// <summary>
    /// A certificate installed on the target, with the key that goes with it.
    /// </summary>
    public class CertificateViewModel
    {
        public CertificateViewModel(string name, string certificatePath, string keyPath)
        {
            Name = name;
            CertificatePath = certificatePath;
            KeyPath = keyPath;
        }

        public string Name { get; private set; }

        public string CertificatePath { get; private set; }

        public string KeyPath { get; private set; }

        /// <summary>
        /// The certificate at that path, or null for none or an empty path.
        /// </summary>
        public static CertificateViewModel FindCertificate(IEnumerable<CertificateViewModel> list, string path)
        {
            return string.IsNullOrEmpty(path) ? null : list.FirstOrDefault(certificate => certificate.CertificatePath == path);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
