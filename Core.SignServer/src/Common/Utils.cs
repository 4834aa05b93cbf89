using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Web.Hosting;

namespace Core.SignServer.Common
{
    public class Utils
    {
        #region ... Constructor(s) ...        
        /// <summary>
        /// The ID values must stay in step with the placeholders and references in the signing
        /// template.
        /// </summary>
        static Utils()
        {
            SignatureID = "idPackageSignature";
            // Passed to the template as the manifest hash algorithm URI (SHA-256).
            ManifestHashAlgorithm = "http://www.w3.org/2001/04/xmlenc#sha256";
            OfficeObjectID = "idOfficeObject";
            RT_OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        }

        #endregion

        #region ... Fields ...

        public static readonly string SignatureID;
        public static readonly string ManifestHashAlgorithm;
        public static readonly string OfficeObjectID;
        public static readonly string RT_OfficeDocument;
        #endregion


        #region ... Methods ...
        /// <summary>
        /// Adds the relationship and the parts it reaches to the lists of items to sign.
        /// </summary>
        /// <param name="relationship"></param>
        /// <param name="partsToSign"></param>
        /// <param name="relationshipsToSign"></param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]

        public static void AddSignableItems(PackageRelationship relationship, List<Uri> partsToSign, List<PackageRelationshipSelector> relationshipsToSign)
        {
            // Selects the relationship by its Id so only this relationship, not all from its
            // source, is signed.
            PackageRelationshipSelector selector = new PackageRelationshipSelector(relationship.SourceUri, PackageRelationshipSelectorType.Id, relationship.Id);
            relationshipsToSign.Add(selector);

            // External targets are not package parts, so only the relationship itself is added for
            // them.
            if (relationship.TargetMode == TargetMode.Internal)
            {
                PackagePart part = relationship.Package.GetPart(PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));
                // Stops revisiting a part, which also ends the recursion on cyclic relationships.
                if (!partsToSign.Contains(part.Uri))
                {
                    partsToSign.Add(part.Uri);

                    // Recursive call to add all relationships.
                    foreach (PackageRelationship partRelationship in part.GetRelationships())
                    {
                        Utils.AddSignableItems(partRelationship, partsToSign, relationshipsToSign);
                    }
                }
            }
        }        

        /// <summary>
        /// Create an Office Object for the document part of the package. We can use the position of 
        /// the Object element under the Signature element in the final signature xml as a way of
        /// sorting the signature
        /// </summary>
        /// <param name="signatureID"></param>
        /// <param name="manifestHashAlgorithm"></param>
        /// <param name="signPlaceId"></param>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static DataObject CreateOfficeObject(string signatureID, string manifestHashAlgorithm, string signPlaceId)
        {
            XmlDocument xDoc = new XmlDocument();

            XmlDocument xDocTemp = new XmlDocument();
            // Depends on the ASP.NET hosting environment; outside a hosted app the physical path
            // is not set.
            string path = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, @"XMLTemplates/DocumentSigningXMLObject.xml");
            xDocTemp.Load(path);

            // The template is a format string: {0} is the signature ID, {1} the hash algorithm,
            // {2} the sign place ID, empty without one. Literal braces in the template are doubled.
            if (string.IsNullOrWhiteSpace(signPlaceId))
                xDoc.LoadXml(string.Format(xDocTemp.OuterXml, signatureID, manifestHashAlgorithm, string.Empty));
            else xDoc.LoadXml(string.Format(xDocTemp.OuterXml, signatureID, manifestHashAlgorithm, signPlaceId));

            DataObject officeObject = new DataObject();
            officeObject.LoadXml(xDoc.DocumentElement);
            // Overrides any Id from the template so the Reference in SignFile always matches.
            officeObject.Id = Utils.OfficeObjectID;

            return officeObject;

        }
       

        /// <summary>
        /// Builds an uppercase string of the given length; zero or a negative size gives an empty
        /// string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RandomString(int sizeOfString)
        {
            StringBuilder builder = new StringBuilder();
            Char helper;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < sizeOfString; i++)
                {
                    random.GetBytes(buffer);
                    // The remainder is 0..25, so characters run from 'A' to 'Z'. E.g. a value
                    // of 28 gives 28 % 26 = 2, so 'C'.
                    helper = Convert.ToChar(Convert.ToInt32(65 + (BitConverter.ToUInt32(buffer, 0) % 26)));
                    builder.Append(helper);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads the whole file into memory; the cast to int limits this to files under 2 GB.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] FileToByteArray(string fileName)
        {
            byte[] fileBuffer = null;

            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                long fileSize = fileInfo.Length;
                fileBuffer = reader.ReadBytes((int)fileSize);
            }


            return fileBuffer;
        }


        #endregion
    }
}
