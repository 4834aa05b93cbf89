/*
 * Holds a private key and a certificate and passes them, with the document and digest algorithm,
 * to a new IvanSignerCustom on each call. That instance produces the SignedXml.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using System.Xml;
using System.Security.Cryptography.Pkcs;
using System.Runtime.CompilerServices;

namespace ValvaRo.IVAN
{
    public class IvanSigner
    {
        private RSACryptoServiceProvider privateKey;
        private X509Certificate certificate;
        /// <summary>
        /// Replaced on every call, so it holds only the instance from the most recent call.
        /// </summary>
        private IvanSignerCustom signer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IvanSigner(RSACryptoServiceProvider privateKey, X509Certificate certificate)
        {
            this.privateKey = privateKey;
            this.certificate = certificate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SignedXml getSignature(XmlDocument document, String digestAlgorithm)
        {
            signer = new IvanSignerCustom(document, privateKey, certificate, digestAlgorithm);
            return signer.signDocument();
        }

        /// <summary>
        /// Forwards the signature tag name, signing time and data element Id to signDocumentV2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SignedXml getSignatureV2(XmlDocument document, String signTagName, string signingTime, String dataId, String digestAlgorithm)
        {
            signer = new IvanSignerCustom(document, privateKey, certificate, digestAlgorithm);
            return signer.signDocumentV2(signTagName, signingTime, dataId);
        }
    }
}
