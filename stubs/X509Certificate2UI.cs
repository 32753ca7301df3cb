// Stand-in for Windows' certificate dialog (X509Certificate2UI of System.Security.dll on .NET Framework),
// which .NET on Linux doesn't have: it writes the certificate's details to the console.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            Console.WriteLine(certificate.ToString(true));
        }
    }
}
