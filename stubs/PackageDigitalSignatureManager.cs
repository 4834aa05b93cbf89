// Stand-in for System.IO.Packaging.PackageDigitalSignatureManager and PackageRelationshipSelector,
// which Mono does not implement (both throw NotImplementedException). Compiled into Core.SignServer
// and ValvaRo only off Windows, with the members they call. The selector picks a source's
// relationships by Id or by type. The manager signs
// for real, in small: an XML-DSig signature with the given id over a package object (a manifest of
// the parts' digests and of the selected relationships, and the signing time), plus the given
// objects and references, signed with the certificate's RSA key and stored in the package as an
// OPC signature part below the signature origin part.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace System.IO.Packaging
{
    public sealed class PackageDigitalSignatureManager
    {
        private const string OriginRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SignatureRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        private const string DigitalSignatureNamespace = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string RelationshipTransform = "http://schemas.openxmlformats.org/package/2006/RelationshipTransform";
        /// <summary>
        /// Digests are always SHA-256 here; the library's manager takes them from its HashAlgorithm
        /// property, which defaults to SHA-1.
        /// </summary>
        private const string DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

        // The W3C date formats the signing time may take, with the .NET format that writes each.
        private static readonly Dictionary<string, string> TimeFormats = new Dictionary<string, string>
        {
            { "YYYY-MM-DDThh:mm:ss.sTZD", "yyyy-MM-dd'T'HH:mm:ss.f'Z'" },
            { "YYYY-MM-DDThh:mm:ssTZD", "yyyy-MM-dd'T'HH:mm:ss'Z'" },
            { "YYYY-MM-DDThh:mmTZD", "yyyy-MM-dd'T'HH:mm'Z'" },
            { "YYYY-MM-DD", "yyyy-MM-dd" },
            { "YYYY-MM", "yyyy-MM" },
            { "YYYY", "yyyy" },
        };

        private readonly Package package;
        private string timeFormat = "YYYY-MM-DDThh:mm:ss.sTZD";

        public PackageDigitalSignatureManager(Package package)
        {
            this.package = package;
        }

        public CertificateEmbeddingOption CertificateOption { get; set; }

        public string TimeFormat
        {
            get { return timeFormat; }
            set
            {
                if (value == null || !TimeFormats.ContainsKey(value))
                    throw new FormatException("Unsupported signature time format: " + value);
                timeFormat = value;
            }
        }

        /// <summary>
        /// Returns nothing here, while the library's Sign returns the PackageDigitalSignature it
        /// created.
        /// </summary>
        public void Sign(IEnumerable<Uri> parts, X509Certificate certificate, IEnumerable<PackageRelationshipSelector> relationshipSelectors, string signatureId, IEnumerable<DataObject> signatureObjects, IEnumerable<Reference> objectReferences)
        {
            X509Certificate2 signer = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
            XmlDocument document = new XmlDocument();

            XmlElement manifest = document.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
            foreach (Uri partUri in parts)
            {
                PackagePart part = package.GetPart(partUri);
                using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
                    manifest.AppendChild(ManifestReference(document, partUri, part.ContentType, stream, null));
            }
            foreach (IGrouping<Uri, PackageRelationship> selected in relationshipSelectors.SelectMany(s => s.Select(package)).GroupBy(r => r.SourceUri))
                manifest.AppendChild(RelationshipsReference(document, selected.Key, selected));

            XmlElement time = document.CreateElement("mdssi", "SignatureTime", DigitalSignatureNamespace);
            time.AppendChild(document.CreateElement("mdssi", "Format", DigitalSignatureNamespace)).InnerText = timeFormat;
            time.AppendChild(document.CreateElement("mdssi", "Value", DigitalSignatureNamespace)).InnerText = DateTime.UtcNow.ToString(TimeFormats[timeFormat]);
            XmlElement properties = document.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
            XmlElement property = (XmlElement)properties.AppendChild(document.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl));
            property.SetAttribute("Id", "idSignatureTime");
            property.SetAttribute("Target", "#" + signatureId);
            property.AppendChild(time);
            document.AppendChild(document.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl)).AppendChild(manifest);
            document.DocumentElement.AppendChild(properties);

            SignedXml signedXml = new SignedXml { SigningKey = signer.GetRSAPrivateKey() };
            signedXml.Signature.Id = signatureId;
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.AddObject(new DataObject { Id = "idPackageObject", Data = document.DocumentElement.ChildNodes });
            signedXml.AddReference(new Reference("#idPackageObject") { Type = "http://www.w3.org/2000/09/xmldsig#Object", DigestMethod = DigestMethod });
            foreach (DataObject signatureObject in signatureObjects ?? Enumerable.Empty<DataObject>())
                signedXml.AddObject(signatureObject);
            foreach (Reference reference in objectReferences ?? Enumerable.Empty<Reference>())
                signedXml.AddReference(reference);
            // Only InSignaturePart embeds the certificate here. The default InCertificatePart,
            // which in the library stores the certificate in its own part, leaves it out, as
            // NotEmbedded does.
            if (CertificateOption == CertificateEmbeddingOption.InSignaturePart)
            {
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(signer));
            }
            signedXml.ComputeSignature();

            Uri originUri = new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative);
            if (!package.PartExists(originUri))
            {
                package.CreatePart(originUri, "application/vnd.openxmlformats-package.digital-signature-origin");
                package.CreateRelationship(originUri, TargetMode.Internal, OriginRelationshipType);
            }
            Uri signatureUri = new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative);
            PackagePart signaturePart = package.CreatePart(signatureUri, "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            package.GetPart(originUri).CreateRelationship(signatureUri, TargetMode.Internal, SignatureRelationshipType);
            using (Stream stream = signaturePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlDocument signature = new XmlDocument { PreserveWhitespace = true };
                signature.AppendChild(signature.ImportNode(signedXml.GetXml(), true));
                signature.Save(stream);
            }
        }

        /// <summary>
        /// A manifest reference to a part with the digest of its content, after the transforms given.
        /// </summary>
        private static XmlElement ManifestReference(XmlDocument document, Uri partUri, string contentType, Stream content, XmlElement transforms)
        {
            XmlElement reference = document.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl);
            reference.SetAttribute("URI", partUri.OriginalString + "?ContentType=" + contentType);
            if (transforms != null)
                reference.AppendChild(transforms);
            XmlElement method = (XmlElement)reference.AppendChild(document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl));
            method.SetAttribute("Algorithm", DigestMethod);
            using (SHA256 sha256 = SHA256.Create())
                reference.AppendChild(document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl)).InnerText = Convert.ToBase64String(sha256.ComputeHash(content));
            return reference;
        }

        /// <summary>
        /// A manifest reference to the relationships part of a source, digesting only the selected
        /// relationships as the OPC relationship transform gives them: sorted by Id, TargetMode
        /// written out, then canonicalized.
        /// </summary>
        private static XmlElement RelationshipsReference(XmlDocument document, Uri sourceUri, IEnumerable<PackageRelationship> relationships)
        {
            XmlElement transforms = document.CreateElement("Transforms", SignedXml.XmlDsigNamespaceUrl);
            XmlElement relationshipTransform = (XmlElement)transforms.AppendChild(document.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl));
            relationshipTransform.SetAttribute("Algorithm", RelationshipTransform);
            XmlDocument selected = new XmlDocument();
            XmlElement root = (XmlElement)selected.AppendChild(selected.CreateElement("Relationships", RelationshipsNamespace));
            foreach (PackageRelationship relationship in relationships.OrderBy(r => r.Id, StringComparer.Ordinal))
            {
                XmlElement sourceId = (XmlElement)relationshipTransform.AppendChild(document.CreateElement("mdssi", "RelationshipReference", DigitalSignatureNamespace));
                sourceId.SetAttribute("SourceId", relationship.Id);
                XmlElement element = (XmlElement)root.AppendChild(selected.CreateElement("Relationship", RelationshipsNamespace));
                element.SetAttribute("Id", relationship.Id);
                element.SetAttribute("Target", relationship.TargetUri.OriginalString);
                element.SetAttribute("TargetMode", relationship.TargetMode.ToString());
                element.SetAttribute("Type", relationship.RelationshipType);
            }
            ((XmlElement)transforms.AppendChild(document.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl))).SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);

            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(selected);
            using (Stream canonical = (Stream)c14n.GetOutput(typeof(Stream)))
                return ManifestReference(document, PackUriHelper.GetRelationshipPartUri(sourceUri), "application/vnd.openxmlformats-package.relationships+xml", canonical, transforms);
        }
    }

    public sealed class PackageRelationshipSelector
    {
        public PackageRelationshipSelector(Uri sourceUri, PackageRelationshipSelectorType selectorType, string selectionCriteria)
        {
            SourceUri = sourceUri;
            SelectorType = selectorType;
            SelectionCriteria = selectionCriteria;
        }

        public Uri SourceUri { get; private set; }
        public PackageRelationshipSelectorType SelectorType { get; private set; }
        public string SelectionCriteria { get; private set; }

        public List<PackageRelationship> Select(Package package)
        {
            IEnumerable<PackageRelationship> relationships = SourceUri.OriginalString == "/" ? package.GetRelationships() : package.GetPart(SourceUri).GetRelationships();
            return relationships.Where(r => SelectorType == PackageRelationshipSelectorType.Id ? r.Id == SelectionCriteria : r.RelationshipType == SelectionCriteria).ToList();
        }
    }
}
