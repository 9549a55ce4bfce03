/*
 * What NetworkConfiguration reads from netsh's output.
 */
using System.Collections.Generic;
using Sytaro.Core.Common;

namespace Sytaro.Certificates
{
    public class NetshResponse : IGenericResponse
    {
        public bool IsNormalExit { get; set; }
        public string Response { get; set; }
    }

    public class GetCertificateBindingResponse : NetshResponse
    {
        public bool PortHasBinding { get; set; }
        public string CertificateHash { get; set; }
    }

    public class GetCertificateBindingsResponse : NetshResponse
    {
        public List<CertificateBindingResponse> Bindings { get; set; }
    }

    public class CertificateBindingResponse
    {
        public string HostnamePort { get; set; }
        public string IPPort { get; set; }
        public string CertificateHash { get; set; }
    }

    public class GetUrlReservationResponse : NetshResponse
    {
        public bool UrlIsReserved { get; set; }
        public string ReservedURL { get; set; }
        public string User { get; set; }
    }
}
