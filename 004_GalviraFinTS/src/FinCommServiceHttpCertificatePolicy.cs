/*
 * System.Net certificate policy that accepts a server certificate only when the framework reports
 * no validation problem. One shared instance is created on first access to Singleton and reused
 * afterwards.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Galvira.FinTS
{
    public sealed class FinCommServiceHttpCertificatePolicy : ICertificatePolicy
    {
        private static FinCommServiceHttpCertificatePolicy g_aSingleton;
        public static ICertificatePolicy Singleton
        {
            get
            {
                if (g_aSingleton == null) g_aSingleton = new FinCommServiceHttpCertificatePolicy();
                return g_aSingleton;
            }
        }

        private FinCommServiceHttpCertificatePolicy() { }

        bool ICertificatePolicy.CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
        {
            // problem is the framework's validation error code. Zero accepts the certificate; any
            // other value rejects it.
            return problem == 0;
        }
    }
}
