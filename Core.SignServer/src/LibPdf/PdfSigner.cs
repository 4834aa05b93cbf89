using Core.SignServer.Common;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.util;

namespace Core.SignServer.LibPdf
{
    /// <summary>
    /// Signs a PDF in place with a visible signature on the first page and a detached PKCS#7
    /// made with the certificate's RSA private key.
    /// </summary>
    public class PdfSigner
    {
        // Room reserved in the PDF for the encoded PKCS#7, in bytes.
        private const int ContentsSize = 8192;

        /// <summary>
        /// Signs at the default place, the lower left corner of page 1, showing the tax code and
        /// the company name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SignDefaultLocation(string path, X509Certificate2 certificate, string maSoThue, string tenCongTy)
        {
            // The chain holds only the signer certificate, converted to a BouncyCastle certificate
            // for iTextSharp.
            Org.BouncyCastle.X509.X509Certificate[] chain = { new X509CertificateParser().ReadCertificate(certificate.RawData) };
            PdfReader reader = new PdfReader(Utils.FileToByteArray(path));
            MemoryStream output = new MemoryStream();
            // The stamper writes into memory, and the file at path is replaced only after signing
            // has finished. '\0' leaves the PDF version unchanged.
            PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0');

            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            // The box is in points from the lower left corner: 240 wide and 70 high, 36 points in
            // from both edges of page 1.
            appearance.SetVisibleSignature(new Rectangle(36, 36, 276, 106), 1, null);
            appearance.Acro6Layers = true;
            // The same SignDate feeds the visible text and the signature dictionary, so both show
            // one moment.
            appearance.SignDate = DateTime.Now;
            appearance.SetCrypto(null, chain, null, null);
            appearance.Layer2Text = string.Format("{0}\nMST: {1}\n{2:dd/MM/yyyy HH:mm:ss}", tenCongTy, maSoThue, appearance.SignDate);

            PdfSignature signature = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
            signature.Date = new PdfDate(appearance.SignDate);
            signature.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
            appearance.CryptoDictionary = signature;
            NullValueDictionary<PdfName, int> exclusionSizes = new NullValueDictionary<PdfName, int>();
            // The hex string needs two characters per byte plus the two angle brackets: 8192 * 2 +
            // 2 = 16386.
            exclusionSizes[PdfName.Contents] = ContentsSize * 2 + 2;
            appearance.PreClose(exclusionSizes);

            byte[] hash;
            using (SHA256 sha256 = SHA256.Create())
            {
                // RangeStream covers the whole file except the reserved Contents gap, so this hash
                // is the document digest.
                hash = sha256.ComputeHash(appearance.RangeStream);
            }
            PdfPkcs7 pkcs7 = new PdfPkcs7(null, chain, null, "SHA256", false);
            // The RSA signature is made over these authenticated attributes, which embed the
            // document hash, and not over the hash directly.
            byte[] attributes = pkcs7.GetAuthenticatedAttributeBytes(hash, null, null, CryptoStandard.Cms);
            using (RSA rsa = certificate.GetRSAPrivateKey())
            {
                pkcs7.SetExternalDigest(rsa.SignData(attributes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), null, "RSA");
            }
            byte[] encoded = pkcs7.GetEncodedPkcs7(hash, null, null, null, CryptoStandard.Cms);
            byte[] contents = new byte[ContentsSize];
            // The PKCS#7 is zero-padded to the reserved size. An encoding longer than 8192 bytes
            // makes this copy throw.
            Array.Copy(encoded, contents, encoded.Length);

            PdfDictionary update = new PdfDictionary();
            update.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
            appearance.Close(update);

            new PDFSignedFile { Content = output.ToArray() }.SaveToDisk(path);
        }
    }
}
