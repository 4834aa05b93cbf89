using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ValvaRo.Utils;
using System.Runtime.CompilerServices;

namespace ValvaRo.IVAN
{
    /// <summary>
    /// Khởi tạo chứng thư số
    /// Xóa bỏ các thào tác xử lý trên xml
    /// </summary>
    public class IvanSignerCustom
    {
        // Crypto Object required to capture the
        // private key for siging the document.
        private RSACryptoServiceProvider privateKey;
        // Certificate that will be used to sign the document.
        private X509Certificate certificate;
        private string digestAlgorithm;
        private string messageDigestAlgorithm = CONST.ALGO_ID_DIGEST_SHA1;
        private string algIdSignature = CONST.ALGO_ID_SIGNATURE_RSA_SHA1;

        /// <summary>
        /// SignedXml used to sign the document.
        /// </summary>
        private SignedXml signedXml;
        /// <summary>
        /// XmlDocument to be signed.
        /// </summary>
        private XmlDocument document;

        /// <summary>
        /// Stores the document, signing key, certificate and digest algorithm.
        /// </summary>
        /// <param name="document"> document to be signed </param>
        /// <param name="privateKey"> key used for signing </param>
        /// <param name="certificate"> certificate use for sign document </param>
        /// <param name="digestAlgorithm"> digest algorithm name </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IvanSignerCustom(XmlDocument document, RSACryptoServiceProvider privateKey, X509Certificate certificate, string digestAlgorithm)
        {
            this.privateKey = privateKey;
            this.certificate = certificate;
            this.digestAlgorithm = digestAlgorithm;

            this.document = document;

            if (CONST.HASH_ALGORITHM_SHA256.Equals(digestAlgorithm))
            {
                messageDigestAlgorithm = CONST.ALGO_ID_DIGEST_SHA256;
                algIdSignature = CONST.ALGO_ID_SIGNATURE_RSA_SHA256;
            }
            else if (CONST.HASH_ALGORITHM_SHA384.Equals(digestAlgorithm))
            {
                messageDigestAlgorithm = CONST.ALGO_ID_DIGEST_SHA384;
                algIdSignature = CONST.ALGO_ID_SIGNATURE_RSA_SHA384;
            }
            else if (CONST.HASH_ALGORITHM_SHA512.Equals(digestAlgorithm))
            {
                messageDigestAlgorithm = CONST.ALGO_ID_DIGEST_SHA512;
                algIdSignature = CONST.ALGO_ID_SIGNATURE_RSA_SHA512;
            }
        }

        /// <summary>
        /// Call this function for setting the KeyInfo value on siged document
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void createKeyInfoFactory()
        {
            // Signet the document with a simple Key info (the public key)
            KeyInfoClause keyInfoCls;

            KeyInfo keyInfo = new KeyInfo();
            X509Certificate2 certificateKeyInfo = new X509Certificate2(certificate);
            RSACryptoServiceProvider rsaKey = certificateKeyInfo.PublicKey.Key as RSACryptoServiceProvider;

            if(rsaKey != null)
            {
                keyInfoCls = new RSAKeyValue(rsaKey);
                keyInfo.AddClause(keyInfoCls);
            }

            KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data(certificate);
            keyInfoX509Data.AddSubjectName(certificate.Subject);
            keyInfo.AddClause(keyInfoX509Data);
            signedXml.KeyInfo = keyInfo;
        }

        /// <summary>
        /// Calling this function for siging the XMLDocument
        /// </summary>
        /// <param name="nodeCKy">
        /// Node that receives the signature, or null for the document element</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SignedXml getSignature(XmlNode nodeCKy)
        {
            signedXml.ComputeSignature();
          
            // Append the element to the XML document.
            XmlElement sig = signedXml.GetXml();
            if(nodeCKy != null)
            {
                nodeCKy.AppendChild(sig);
            } else
            {
                document.DocumentElement.AppendChild(document.ImportNode(sig, true));
            }
            return signedXml;
        }

        /// <summary>
        /// Signs the whole document.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SignedXml signDocument()
        {
            // Create a SignedXml object.
            signedXml = new SignedXml(document)
            {
                // Assign the private Key to the SignedXml Object
                SigningKey = privateKey
            };

            createSignature();

            createKeyInfoFactory();

            return getSignature(null);
        }

        /// <summary>
        /// Signs the element with the given id and places the signature in the last signTagName node
        /// </summary>
        /// <param name="signTagName"></param>
        /// <param name="signingTime"></param>
        /// <param name="dataId"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SignedXml signDocumentV2(string signTagName, string signingTime, string dataId)
        {
            XmlNodeList nodesCKy = document.GetElementsByTagName(signTagName);
            XmlNode nodeCKy = null;
            if (nodesCKy.Count != 0)
            {
                nodeCKy = nodesCKy.Item(nodesCKy.Count - 1);
            }
            // Create a SignedXml object.
            signedXml = new SignedXml(document)
            {
                // Assign the private Key to the SignedXml Object
                SigningKey = privateKey
            };

            signedXml.SignedInfo.SignatureMethod = algIdSignature;

            createSignatureV2(dataId);

            createKeyInfoFactory();

            addSignatureTime(signingTime);

            return getSignature(nodeCKy);
        }

        /// <summary>
        /// call this function for initing reference required for siging xml.
        /// In this sample we are signing the entire document hence the URI
        /// is set as Empty ("").
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void createSignature()
        {
            // Create a reference to be signed
            Reference reference = new Reference
            {
                Uri = ""
            };

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(env);

            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            reference.AddTransform(c14n);

            signedXml.AddReference(reference);
        }

        /// <summary>
        /// call this function for initing reference required for siging xml.
        /// The URI points to the element with the given id, or is Empty ("")
        /// to sign the entire document.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void createSignatureV2(string dataId)
        {
            // Create a reference to be signed
            Reference reference = new Reference();
            if(dataId != null && dataId.Length > 0)
            {
                reference.Uri = "#" + dataId;
            }
            else
            {
                reference.Uri = "";
            }

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform(true);
            reference.AddTransform(env);

            reference.DigestMethod = messageDigestAlgorithm;

            signedXml.AddReference(reference);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static XmlElement GetElement(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void addSignatureTime(string signingTimeString)
        {
            XmlElement root = document.CreateElement("Object");
            root.SetAttribute("Id", "Signature-Time");

            DataObject dataObject = new DataObject();
            XmlElement signatureTime = document.CreateElement("SigningDateTime", CONST.OID_XMLDSIG);

            signatureTime.InnerText = signingTimeString;
            XmlElement qualifyProperty = document.CreateElement("QualifyingProperty");
            qualifyProperty.SetAttribute("Target", "#Signature");
            qualifyProperty.AppendChild(signatureTime);
            root.AppendChild(qualifyProperty);
            dataObject.Data = root.SelectNodes(".");

            Signature signature = signedXml.Signature;
            signature.AddObject(dataObject);
        }
    }
}
