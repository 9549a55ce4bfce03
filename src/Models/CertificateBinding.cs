/*
 * Pairs an address with the X.509 certificate bound to it; the constructor stores both as given
 * and both stay settable.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Sytaro.ConfigurationManager.Models
{
    public class CertificateBinding
    {
        public CertificateBinding(Uri address, X509Certificate2 certificate)
        {
            Address = address;
            Certificate = certificate;
        }

        public Uri Address { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
