/*
 * A command-line tool that extracts, verifies, adds, removes, displays and exports CMS/PKCS#7
 * signatures kept in .p7s files, using signer certificates from the current user's personal store.
 * Main picks a command from the second character of the first argument, turns file arguments into
 * full paths through GetArg, and returns one of the numeric codes below as the process exit code.
 * Each command that reads a signature file goes through LoadSignatureFile, which builds a
 * SignedCms, attaches the document as detached content when one is given, and ends the process
 * itself if decoding fails. The add and delete commands rewrite the .p7s in place, and the export
 * commands write XML, sharing SaveCertificate for each certificate element.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;
using System.Xml;
using System.IO;
using System.Numerics;
using System.Xml.Linq;

namespace FenraRio
{
    class FenraRioMain
    {
        /// <summary>
        /// Process exit codes returned from Main; zero is success and ERROR_INVALID_PKCS7 is also
        /// raised directly through Environment.Exit by LoadSignatureFile.
        /// </summary>
        private const int EXEC_OK = 0;
        private const int ERROR_NO_COMMAND = 1;
        private const int ERROR_INVALID_COMMAND = 2;
        private const int ERROR_INVALID_ARGS = 3;
        private const int ERROR_INVALID_PKCS7 = 4;
        private const int ERROR_INVALID_SIGNATURE = 5;
        private const int ERROR_CERT_NOT_FOUND = 6;
        private const int ERROR_NO_DOCUMENT = 7;
        private const int ERROR_EXCEPTION = 100;

        static int Main(string[] args)
        {
            if (args.Length == 0)
                return ERROR_NO_COMMAND;

            string cmd = args[0];
            // A command must start with '-' or '/', so both "-v" and "/v" are accepted.
            if (cmd.Length == 0 || (cmd[0] != '-' && cmd[0] != '/'))
                return ERROR_INVALID_COMMAND;

            try
            {
                // Only the second character selects the command and case is ignored, so "-Verify"
                // behaves the same as "-v".
                switch (cmd.ToLower()[1])
                {
                    case 'e':
                        // Only the signature file is required; GetArg returns "" for a missing
                        // index, so the document name becomes optional.
                        if (args.Length < 2)
                            return ERROR_INVALID_ARGS;
                        return ExtractDoc(GetArg(args, 1), GetArg(args, 2));

                    case 'v':
                        if (args.Length < 2)
                            return ERROR_INVALID_ARGS;
                        return ValidateSignature(GetArg(args, 1), GetArg(args, 2));

                    case 's':
                        if (args.Length < 2)
                            return ERROR_INVALID_ARGS;
                        // The certificate serial is read with isFileName false, so it is kept
                        // verbatim instead of being turned into a path.
                        return ShowSignature(GetArg(args, 1, false), GetArg(args, 2));

                    case 'a':
                        if (args.Length < 4)
                            return ERROR_INVALID_ARGS;
                        return AddSignature(GetArg(args, 1, false), GetArg(args, 2), GetArg(args, 3),
                                            GetArg(args, 4));
                    case 'd':
                        // Delete takes exactly a serial and a signature file; any extra argument
                        // is rejected.
                        if (args.Length != 3)
                            return ERROR_INVALID_ARGS;
                        return DelSignature(GetArg(args, 1, false), GetArg(args, 2));

                    case 'i':
                        // With one argument the store certificates are exported, and with two the
                        // signers of the given signature file are exported.
                        if (args.Length == 2)
                            return SaveCertificates(GetArg(args, 1));
                        if (args.Length == 3)
                            return SaveSignatures(GetArg(args, 1), GetArg(args, 2));
                        return ERROR_INVALID_ARGS;

                    case 'h':
                        PrintHelp();
                        return EXEC_OK;

                    default:
                        return ERROR_INVALID_COMMAND;
                }
            }
            catch (Exception ex)
            {
                // Any exception a command does not handle itself ends here: its message is printed
                // and code 100 is returned.
                Console.WriteLine(ex.Message);
                return ERROR_EXCEPTION;
            }
        }

        static void PrintHelp()
        {
            Console.Write(
    @"
DRADEREX Software. Инструмент ЭЦП.

Обозначения:
sgnFile      файл ЭЦП. Он может включать документ. Имеет раширение *.p7s
docFile      Файл подписанного документа
xmlFile      Информационный файл с подписями или сертификатами
certSerial   Серийный номер сертификата ЭЦП
stampFile    Дополнительная информация о подписи (штамп в документе) 
[docFile]    Скобки указывают, что параметр может быть опущен

Команды:
-h                        вывести справку 
-e sgnFile [docFile]      сохранить файл документа из sgnFile в docFile
-v sgnFile [docFile]      проверить подпись
-s certSerial [sgnFile]   показть сертификат подписи или сертификат из хранилища
-a certSerial sgnFile docFile [stampFile]   добавить подпись
-d certSerial sgnFile     удалить подпись
-i xmlFile [sgnFile]      экспорт подписей или сертификатов
");
        }

        /// <summary>
        /// Returns "" for an absent argument. File arguments are expanded against the current
        /// directory, while other arguments are returned unchanged.
        /// </summary>
        static string GetArg(string[] args, int index, bool isFileName = true)
        {
            if (index >= args.Length)
                return "";

            string str = args[index];
            if (isFileName)
            {
                // "_" is a placeholder for an omitted optional file, so "-v sig.p7s _" gives
                // ValidateSignature an empty document name and makes it use embedded content.
                if (str == "_")
                    str = "";
                else
                    str = Path.GetFullPath(str);
            }
            return str;
        }

        /// <summary>
        /// With no document, an empty SignedCms is decoded from the file as is. With a document,
        /// the file's bytes become the detached content that verification and signing work against.
        /// </summary>
        static SignedCms LoadSignatureFile(string sgnFile, string docFile = "")
        {
            try
            {
                SignedCms signedCms;

                if (docFile == "")
                {
                    signedCms = new SignedCms();
                }
                else
                {
                    byte[] docData = File.ReadAllBytes(docFile);
                    ContentInfo content = new ContentInfo(docData);
                    // The true flag marks the content as detached, meaning the document is
                    // supplied here rather than expected inside the .p7s.
                    signedCms = new SignedCms(content, true);
                }

                // A missing signature file leaves the SignedCms undecoded instead of failing,
                // which lets AddSignature create a new .p7s.
                if (File.Exists(sgnFile))
                {
                    byte[] signData = File.ReadAllBytes(sgnFile);
                    signedCms.Decode(signData);
                }
                return signedCms;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Exit ends the process with code 4, so the null return after it is never reached
                // and callers never see null.
                Environment.Exit(ERROR_INVALID_PKCS7);
                return null;
            }
        }

        /// <summary>
        /// All serial matching goes through this method. It compares the certificate's hex
        /// SerialNumber string exactly and case-sensitively, so the caller must pass the serial in
        /// that same form.
        /// </summary>
        private static string CertificateSerial(X509Certificate2 cert)
        {
            return cert.SerialNumber;
        }

        //извлекает документ из подписанного файла 
        public static int ExtractDoc(string sgnFile, string docFile)
        {
            SignedCms signedCms = LoadSignatureFile(sgnFile);

            // The default output is the signature file name minus its last extension in the same
            // folder, e.g. C:\d\contract.pdf.p7s becomes C:\d\contract.pdf.
            if (docFile == "")
                docFile = Path.GetDirectoryName(sgnFile) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(sgnFile);

            // A signature with no embedded document, such as a detached one, has empty content and
            // gives ERROR_NO_DOCUMENT instead of an empty output file.
            if (signedCms.ContentInfo.Content.Length == 0)
                return ERROR_NO_DOCUMENT;

            File.WriteAllBytes(docFile, signedCms.ContentInfo.Content);
            return EXEC_OK;
        }

        //Проверка подписи подписчика
        public static int ValidateSignature(string sgnFile, string docFile)
        {
            SignedCms signedCms = LoadSignatureFile(sgnFile, docFile);
            try
            {
                // Passing false checks the signer certificates as well as the signature values.
                // Any failure throws and becomes ERROR_INVALID_SIGNATURE.
                signedCms.CheckSignature(false);
                return EXEC_OK;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return ERROR_INVALID_SIGNATURE;
            }
        }

        //Добавить подпись. Если файла не сущестuует - создать. 
        //Если в файле уже есть подпись с таким сертификатом - заменить её
        public static int AddSignature(string certSN, string sgnFile, string docFile, string stampFile)
        {
            // The existing signature, if any, is loaded with the document as content, so the new
            // signer is computed over the same document as the earlier ones.
            SignedCms signedCms = LoadSignatureFile(sgnFile, docFile);

            X509Certificate2 signerCert = null;

            using (X509Store store = new X509Store())
            {
                store.Open(OpenFlags.ReadOnly);

                if (certSN != "")
                {
                    // An earlier signature by the same serial is removed first so that it is
                    // replaced. The break limits this to the first match and stops enumerating
                    // once the collection has changed.
                    foreach (SignerInfo signerInfo in signedCms.SignerInfos)
                    {
                        if (CertificateSerial(signerInfo.Certificate) == certSN)
                        {
                            signedCms.RemoveSignature(signerInfo);
                            break;
                        }
                    }
                    // The signing certificate must also be in the store, because signing needs its
                    // private key; a match found only in the .p7s does not count.
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        if (CertificateSerial(cert) == certSN)
                        {
                            signerCert = cert;
                            break;
                        }
                    }
                }
                else if (store.Certificates.Count > 0)
                {
                    // With an empty serial, the first store certificate that has a private key is
                    // used.
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        if (cert.HasPrivateKey)
                        {
                            signerCert = cert;
                            break;
                        }
                    }
                }

                if (signerCert == null)
                    return ERROR_CERT_NOT_FOUND;

                CmsSigner signer = new CmsSigner(signerCert);
                // The whole certificate chain is embedded so verifiers can build it from the .p7s
                // alone.
                signer.IncludeOption = X509IncludeOption.WholeChain;

                // The digest is chosen by the public key algorithm OID. Key types not listed here
                // get the default digest OID.
                switch (signerCert.PublicKey.Oid.Value)
                {
                    case "1.2.643.7.1.1.1.1":
                        signer.DigestAlgorithm = new Oid("1.2.643.7.1.1.2.2");
                        break;

                    case "1.2.643.7.1.1.1.2":
                        signer.DigestAlgorithm = new Oid("1.2.643.7.1.1.2.3");
                        break;

                    case "1.2.643.2.2.19":
                        signer.DigestAlgorithm = new Oid("1.2.643.2.2.9");
                        break;

                    default:
                        signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
                        break;
                }

                CryptographicAttributeObject att;
                AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
                // The signing time is encoded as a BER UtcTime. WriteAsnValue later reads it back
                // and shows it as a "time" element in local time.
                writer.WriteUtcTime(DateTimeOffset.UtcNow);
                att = new CryptographicAttributeObject(new Oid("1.2.840.113549.1.9.5", "Время подписания"));
                att.Values.Add(new AsnEncodedData(writer.Encode()));
                signer.SignedAttributes.Add(att);

                //Если указано имя файла с внешней информацией о подписи - добавить её в подпись
                if (File.Exists(stampFile))
                {
                    byte[] stampBody = File.ReadAllBytes(stampFile);

                    // Reset clears the signing-time bytes so the stamp attribute holds only the
                    // OCTET STRING of the stamp file.
                    writer.Reset();
                    writer.WriteOctetString(stampBody);
                    att = new CryptographicAttributeObject(new Oid("1.2.810.43.1.7", "Штамп"));
                    att.Values.Add(new AsnEncodedData(writer.Encode()));
                    signer.SignedAttributes.Add(att);
                }

                // Passing false for silent allows the key provider to show UI, such as a PIN
                // prompt. The new signer is added next to any remaining signers.
                signedCms.ComputeSignature(signer, false);
            }
            byte[] sign = signedCms.Encode();
            // The whole .p7s is rewritten, so all signers that were kept are written back together
            // with the new one.
            File.WriteAllBytes(sgnFile, sign);

            return EXEC_OK;
        }

        //Удалить подпись
        public static int DelSignature(string certSN, string sgnFile)
        {
            SignedCms signedCms = LoadSignatureFile(sgnFile);
            // Only the first signer whose certificate serial matches is removed, and the method
            // returns at once, so the loop never continues over a changed collection.
            foreach (SignerInfo signer in signedCms.SignerInfos)
            {
                if (CertificateSerial(signer.Certificate) == certSN)
                {
                    signedCms.RemoveSignature(signer);
                    // The file is rewritten only when a signer matched; otherwise it stays
                    // untouched and ERROR_CERT_NOT_FOUND is returned.
                    File.WriteAllBytes(sgnFile, signedCms.Encode());

                    return EXEC_OK;
                }
            }
            return ERROR_CERT_NOT_FOUND;
        }

        //Просмотр сертификата подписчика или сертификата в локальном хранилище
        public static int ShowSignature(string certSN, string sgnFile)
        {
            X509Certificate2 cert = null;

            // With a signature file, the certificate is searched among its signers; without one,
            // the current user's store is searched.
            if (sgnFile != "")
            {
                SignedCms signedCms = LoadSignatureFile(sgnFile);
                foreach (SignerInfo signer in signedCms.SignerInfos)
                {
                    if (CertificateSerial(signer.Certificate) == certSN)
                    {
                        cert = signer.Certificate;
                        break;
                    }
                }
            }
            else
            {
                using (X509Store store = new X509Store())
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 item in store.Certificates)
                    {
                        if (CertificateSerial(item) == certSN)
                        {
                            cert = item;
                            break;
                        }
                    }
                }
            }

            if (cert == null)
                return ERROR_CERT_NOT_FOUND;

            // Opens the system certificate dialog for the found certificate and waits until the
            // user closes it.
            X509Certificate2UI.DisplayCertificate(cert);
            return EXEC_OK;
        }

        static void SaveCertificate(XmlWriter writer, X509Certificate2 cert)
        {
            // Writes one cert element with the certificate's main fields and one ext element per
            // extension, holding its single-line text.
            writer.WriteStartElement("cert");
            try
            {
                writer.WriteElementString("serial", cert.SerialNumber);
                writer.WriteElementString("subject", cert.Subject);
                writer.WriteElementString("issuer", cert.Issuer);
                writer.WriteElementString("version", cert.Version.ToString());
                writer.WriteElementString("privkey", cert.HasPrivateKey.ToString());
                writer.WriteElementString("validdate", cert.NotBefore.ToString());
                writer.WriteElementString("expirydate", cert.NotAfter.ToString());
                writer.WriteElementString("thumbprint", cert.Thumbprint);
                writer.WriteElementString("algorithm", cert.SignatureAlgorithm.FriendlyName);

                foreach (var ext in cert.Extensions)
                {
                    writer.WriteStartElement("ext");
                    writer.WriteAttributeString("name", ext.Oid.FriendlyName);
                    writer.WriteString(ext.Format(false));
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                // The exception is caught so the cert element still gets closed and the XML stays
                // well formed. Fields written before the failure are kept.
                writer.WriteElementString("error", ex.Message);
            }

            writer.WriteEndElement();
        }

        //Сохнанить локальные сертификаты
        public static int SaveCertificates(string xmlFile)
        {
            using (X509Store store = new X509Store())
            {
                using (XmlWriter writer = XmlWriter.Create(xmlFile))
                {
                    store.Open(OpenFlags.ReadOnly);
                    writer.WriteStartElement("certificates");
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        // Only certificates with a private key are exported, which are the ones
                        // AddSignature could sign with.
                        if (!cert.HasPrivateKey)
                            continue;

                        SaveCertificate(writer, cert);
                    }
                    writer.WriteEndElement();
                    writer.Flush();
                    return EXEC_OK;
                }
            }
        }

        /// <summary>
        /// Writes one attr element per attribute, with a child element per value whose name (bool,
        /// hex, oid, int, str, time, asn1) gives how the value was decoded.
        /// </summary>
        static void WriteAsnValue(XmlWriter writer, CryptographicAttributeObject att, bool signed)
        {
            writer.WriteStartElement("attr");
            writer.WriteAttributeString("name", att.Oid.FriendlyName);
            writer.WriteAttributeString("oid", att.Oid.Value);
            writer.WriteAttributeString("signed", signed.ToString());
            foreach (AsnEncodedData data in att.Values)
            {
                if (data.RawData.Length == 0)
                    continue;

                // The first byte is the ASN.1 identifier octet, which equals the universal tag
                // number for primitive types, e.g. 0x04 OctetString or 0x17 UtcTime. Constructed
                // values such as a SEQUENCE (0x30) match no case and go to the default branch.
                UniversalTagNumber num = (UniversalTagNumber)data.RawData[0];

                string str;
                string tag;
                AsnReader reader;

                switch (num)
                {
                    case UniversalTagNumber.Boolean:
                        reader = new AsnReader(data.RawData, AsnEncodingRules.BER);
                        str = reader.ReadBoolean() ? "1" : "0";
                        tag = "bool";
                        break;

                    case UniversalTagNumber.OctetString:
                        reader = new AsnReader(data.RawData, AsnEncodingRules.BER);
                        // Octet strings are written as uppercase hex without separators, e.g.
                        // bytes 01 AB become "01AB"; this is how a stamp added by AddSignature
                        // appears.
                        str = BitConverter.ToString(reader.ReadOctetString()).Replace("-", "");
                        tag = "hex";
                        break;

                    case UniversalTagNumber.ObjectIdentifier:
                        reader = new AsnReader(data.RawData, AsnEncodingRules.BER);
                        str = reader.ReadObjectIdentifier();
                        tag = "oid";
                        break;

                    case UniversalTagNumber.Integer:
                        reader = new AsnReader(data.RawData, AsnEncodingRules.BER);
                        str = reader.ReadInteger().ToString();
                        tag = "int";
                        break;

                    case UniversalTagNumber.NumericString:
                    case UniversalTagNumber.IA5String:
                    case UniversalTagNumber.GraphicString:
                    case UniversalTagNumber.GeneralString:
                    case UniversalTagNumber.UniversalString:
                        reader = new AsnReader(data.RawData, AsnEncodingRules.BER);
                        str = reader.ReadCharacterString(num);
                        tag = "str";
                        break;

                    case UniversalTagNumber.UtcTime:
                        reader = new AsnReader(data.RawData, AsnEncodingRules.BER);
                        // A UtcTime is converted to local time before formatting, while a
                        // GeneralizedTime below is formatted with the offset it was read with.
                        DateTimeOffset tm = reader.ReadUtcTime().ToLocalTime();
                        str = tm.ToString("yyyy-MM-dd HH:mm:ss");
                        tag = "time";
                        break;

                    case UniversalTagNumber.GeneralizedTime:
                        reader = new AsnReader(data.RawData, AsnEncodingRules.BER);
                        tm = reader.ReadGeneralizedTime();
                        str = tm.ToString("yyyy-MM-dd HH:mm:ss");
                        tag = "time";
                        break;

                    default:
                        // Any other value falls back to the single-line text from
                        // AsnEncodedData.Format.
                        str = data.Format(false);
                        tag = "asn1";
                        break;
                }

                writer.WriteElementString(tag, str);
            }

            writer.WriteEndElement();
        }

        //Сохранить файл сертификатов и атрибутов подписи 
        public static int SaveSignatures(string xmlFile, string sgnFile)
        {
            // Writes one signer element per signer, holding its digest and signature algorithm
            // names, its signed and then unsigned attributes, and its certificate.
            SignedCms signedCms = LoadSignatureFile(sgnFile);
            using (XmlWriter writer = XmlWriter.Create(xmlFile))
            {
                writer.WriteStartElement("signers");
                foreach (SignerInfo signer in signedCms.SignerInfos)
                {
                    writer.WriteStartElement("signer");
                    writer.WriteElementString("alg_hash", signer.DigestAlgorithm.FriendlyName);
                    writer.WriteElementString("alg_sign", signer.SignatureAlgorithm.FriendlyName);

                    foreach (CryptographicAttributeObject att in signer.SignedAttributes)
                    {
                        WriteAsnValue(writer, att, true);
                    }

                    foreach (CryptographicAttributeObject att in signer.UnsignedAttributes)
                    {
                        WriteAsnValue(writer, att, false);
                    }

                    // The signer certificate uses the same cert element layout as the store
                    // export, so both kinds of XML can be read the same way.
                    SaveCertificate(writer, signer.Certificate);
                    writer.WriteEndElement();  //</signer>
                }

                writer.WriteEndElement();
                writer.Flush();
                return EXEC_OK;
            }
        }
    }
}
