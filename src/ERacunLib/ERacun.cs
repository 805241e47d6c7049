/*
 * Signs an XML invoice through static entry points whose parameters carry interop marshalling
 * attributes. The certificate is looked up by serial number in the current user's store, and the
 * signing is done by XaDESsign.Sign. Results and errors both come back through the out string, and
 * settings are kept in static fields shared by all callers.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using CertLib;

namespace ERacunLib
{
    public class ERacun
    {
        static bool _isTest = false;
        static string _exportDir = "";
        /// <summary>
        /// Store searched by SignERacun; CurrentUser means certificates installed for the calling
        /// user account.
        /// </summary>
        static StoreLocation storeLocation = StoreLocation.CurrentUser;

        public static void TestMode([MarshalAs(UnmanagedType.Bool)] bool testmode)
        {
            _isTest = testmode;
        }

        public static void SetExportDir([MarshalAs(UnmanagedType.BStr)] string exportdir)
        {
            _exportDir = exportdir;
        }

        public static void SignERacun([MarshalAs(UnmanagedType.BStr)] string xml, [MarshalAs(UnmanagedType.BStr)] out string signedxml, [MarshalAs(UnmanagedType.BStr)] string serialnumber)
        {
            // Assigned first so the out parameter has a value on every path, including an empty
            // result when no certificate is returned.
            signedxml = "";
            try
            {
                X509Certificate2 certificate = Certificates.GetCertificate(serialnumber, storeLocation);
                if (certificate == null)
                    signedxml = "";
                else
                    signedxml = XaDESsign.Sign(xml, certificate);
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown, so callers must check for the ERROR: prefix,
                // followed by the message, a blank line and the stack trace.
                signedxml = "ERROR:" + ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace;
            }
        }
    }
}
