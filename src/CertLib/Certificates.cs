/*
 * Searches the personal certificate store at the given location for a serial number and returns
 * the first match, or null if none is found.
 */
using System.Security.Cryptography.X509Certificates;

namespace CertLib
{
    public static class Certificates
    {
        public static X509Certificate2 GetCertificate(string serialnumber, StoreLocation storeLocation)
        {
            X509Store store = new X509Store(StoreName.My, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // Passing false for validOnly means expired or untrusted certificates are still
                // returned.
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySerialNumber, serialnumber, false);
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
