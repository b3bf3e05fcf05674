/*
 * Certificate policy that accepts a server certificate only when the reported problem code is
 * zero, rejecting any certificate flagged with a validation problem.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
namespace OBTAVEL.Common
{
    public class OBTAVELTrustCertificatePolicy : ICertificatePolicy
    {
        public OBTAVELTrustCertificatePolicy()
        { }
        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert,
        WebRequest req, int problem)
        {
            return problem == 0;
        }
    }
}
