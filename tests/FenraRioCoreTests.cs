/*
 * Runs FenraRioCore.dll as a separate process in a fresh temp directory and checks its exit codes,
 * console output and written files. xUnit builds a new instance for each test, so every test gets
 * its own certificate and directory, and Dispose removes both. Within a test, the -a command must
 * create doc.p7s before -v, -e, -s, -d or -i read it, so the order of calls matters.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // Each test puts a self-signed certificate with its private key into CurrentUser\My and takes it out again
    // (out of CurrentUser\Root too, where a test trusts it).
    public class FenraRioCoreTests : IDisposable
    {
        /// <summary>
        /// Relative file names passed to the program resolve against this directory, because
        /// Program.Run uses it as the working directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly X509Certificate2 cert;
        readonly string serial;

        public FenraRioCoreTests()
        {
            using RSA rsa = RSA.Create(2048);
            // The random Guid makes every subject unique, so the Subject asserted on later can
            // only come from this test's certificate.
            var request = new CertificateRequest("CN=FenraRio Test " + Guid.NewGuid(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The validity runs from a day before now to a day after, so the certificate is
            // current at test time.
            cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            serial = cert.SerialNumber;
            // The parameterless store is CurrentUser\My, where the program looks a signer up by
            // serial.
            using var store = new X509Store();
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            File.WriteAllText(Path.Combine(dir, "doc.txt"), "Договор 1");
        }

        public void Dispose()
        {
            // Root is cleaned as well, because one test trusts the certificate there.
            foreach (var name in new[] { StoreName.My, StoreName.Root })
            {
                using var store = new X509Store(name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
            Directory.Delete(dir, true);
        }

        (int Code, string Output) Run(params string[] args) => Program.Run(dir, "FenraRioCore.dll", args);

        [Fact]
        public void HelpIsPrinted()
        {
            var (code, output) = Run("-h");
            Assert.Equal(0, code);
            Assert.Contains("-a certSerial sgnFile docFile [stampFile]", output);
        }

        [Fact]
        public void SignatureIsValidWhenTrustedUntilTheDocumentChanges()
        {
            // While the self-signed certificate is not trusted, a check of the new signature must
            // give 5.
            Assert.Equal(0, Run("-a", serial, "doc.p7s", "doc.txt").Code);
            Assert.Equal(5, Run("-v", "doc.p7s", "doc.txt").Code);
            using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                // Root receives a copy loaded from the raw bytes, which therefore has no private
                // key; verification then succeeds with 0.
                root.Add(X509CertificateLoader.LoadCertificate(cert.RawData));
            }
            Assert.Equal(0, Run("-v", "doc.p7s", "doc.txt").Code);
            // Changing the content makes the detached signature stop matching, so the code returns
            // to 5.
            File.WriteAllText(Path.Combine(dir, "doc.txt"), "Договор 2");
            Assert.Equal(5, Run("-v", "doc.p7s", "doc.txt").Code);
        }

        [Fact]
        public void SignersAreExportedAndTheSameCertificateReplacesItsSigner()
        {
            // These three stamp bytes should appear in the export as the hex text CAFE01.
            File.WriteAllBytes(Path.Combine(dir, "stamp.bin"), new byte[] { 0xCA, 0xFE, 0x01 });
            Assert.Equal(0, Run("-a", serial, "doc.p7s", "doc.txt", "stamp.bin").Code);
            // The second signing with the same certificate must replace the first signer, so the
            // export later holds exactly one signer.
            Assert.Equal(0, Run("-a", serial, "doc.p7s", "doc.txt", "stamp.bin").Code);
            // Given a signature file, -i exports that file's signers rather than the store's
            // certificates.
            Assert.Equal(0, Run("-i", "signers.xml", "doc.p7s").Code);
            string xml = File.ReadAllText(Path.Combine(dir, "signers.xml"));
            Assert.Single(Regex.Matches(xml, "<signer>"));
            Assert.Contains("oid=\"1.2.840.113549.1.9.5\" signed=\"True\"><time>", xml);
            Assert.Contains("oid=\"1.2.810.43.1.7\" signed=\"True\"><hex>CAFE01</hex>", xml);
            Assert.Contains("<serial>" + serial + "</serial>", xml);
        }

        [Fact]
        public void AttachedDocumentIsExtracted()
        {
            byte[] doc = { 1, 2, 3, 0xFF };
            // Passing false embeds the content, so the signature is attached rather than detached.
            var cms = new SignedCms(new ContentInfo(doc), false);
            cms.ComputeSignature(new CmsSigner(cert));
            File.WriteAllBytes(Path.Combine(dir, "attached.bin.p7s"), cms.Encode());
            // Both "_" and an omitted output name are expected to write to the input name minus
            // ".p7s", here attached.bin.
            Assert.Equal(0, Run("-e", "attached.bin.p7s", "_").Code);
            Assert.Equal(doc, File.ReadAllBytes(Path.Combine(dir, "attached.bin")));
            // Deleting the file proves that the second run writes it again.
            File.Delete(Path.Combine(dir, "attached.bin"));
            Assert.Equal(0, Run("-e", "attached.bin.p7s").Code);
            Assert.Equal(doc, File.ReadAllBytes(Path.Combine(dir, "attached.bin")));

            Run("-a", serial, "doc.p7s", "doc.txt");
            // A detached signature has no content to extract, so -e is expected to fail with 7.
            Assert.Equal(7, Run("-e", "doc.p7s", "out.txt").Code);
        }

        [Fact]
        public void CertificateIsShownFromSignatureOrStore()
        {
            Run("-a", serial, "doc.p7s", "doc.txt");
            var (code, output) = Run("-s", serial, "doc.p7s");
            Assert.Equal(0, code);
            Assert.Contains(cert.Subject, output);
            (code, output) = Run("-s", serial);
            Assert.Equal(0, code);
            Assert.Contains(cert.Subject, output);
            Assert.Equal(6, Run("-s", "00").Code);
        }

        [Fact]
        public void SignerIsRemovedOnce()
        {
            Run("-a", serial, "doc.p7s", "doc.txt");
            Assert.Equal(0, Run("-d", serial, "doc.p7s").Code);
            // The signer is already gone, so a second removal gives the not-found code 6.
            Assert.Equal(6, Run("-d", serial, "doc.p7s").Code);
        }

        [Fact]
        public void StoreCertificatesWithPrivateKeyAreExported()
        {
            Assert.Equal(0, Run("-i", "certs.xml").Code);
            string xml = File.ReadAllText(Path.Combine(dir, "certs.xml"));
            // With only an output name, -i exports store certificates and must mark this one as
            // having a private key.
            Assert.Matches("<cert><serial>" + serial + "</serial>.*?<privkey>True</privkey>", xml);
        }

        [Fact]
        public void BadCommandLinesGiveTheirCodes()
        {
            // Expected codes: 1 with no arguments, 2 for an unknown switch, 3 and 4 when -a or -v
            // lacks a file.
            Assert.Equal(1, Run().Code);
            Assert.Equal(2, Run("h").Code);
            Assert.Equal(2, Run("-q").Code);
            Assert.Equal(3, Run("-a", serial, "doc.p7s").Code);
            Assert.Equal(4, Run("-v", "doc.txt").Code);
        }
    }
}
