using Core.SignServer.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using System.Security;
using System.Runtime.ConstrainedExecution;

namespace Core.SignServer.LibOffice
{
    /// <summary>
    /// Signs an Office Open XML package in place, covering every part and relationship reachable
    /// from the officeDocument relationship.
    /// </summary>
    public class OfficeServerSigning
    {
        #region ... Sign File Method ...        
        /// <summary>
        /// Sign a File risen by Dll for that signature generating
        /// </summary>
        /// <param name="filePath">File Path</param>
        /// <param name="Cert">Signer Cetificate</param>
        /// <param name="signPlaceId">Signature place identifier</param>
        /// <returns>true or false</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static bool SignFile(string filePath, X509Certificate2 Cert, string signPlaceId = null)
        {
            bool result = false;
            Package package = null;

            try
            {
                // Filled by the recursive walk below; a part appears once even when several
                // relationships reach it.
                List<Uri> partsToSign = new List<Uri>();

                List<PackageRelationshipSelector> relationshipsToSign = new List<PackageRelationshipSelector>();

                package = Package.Open(filePath);

                //Add parts and relationships to the lists that form the Manifest hash

                
                foreach (PackageRelationship relationship in package.GetRelationshipsByType(Utils.RT_OfficeDocument))
                {
                    // Only officeDocument relationships are walked, so parts reachable from no
                    // such relationship are left out of the signature.
                    Utils.AddSignableItems(relationship, partsToSign, relationshipsToSign);
                }

                //Create the Package Digital Signature Manager
                PackageDigitalSignatureManager dsm = new PackageDigitalSignatureManager(package);

                //Set CertificateEmbeddingOption to InSignaturePart
                dsm.CertificateOption = CertificateEmbeddingOption.InSignaturePart;

                //Store the signature ID in a variable to be used...
                string signatureID = Utils.SignatureID;

                //...in creating the signature object before calling sign
                DataObject officeObject = Utils.CreateOfficeObject(signatureID, Utils.ManifestHashAlgorithm, signPlaceId);

                // Must match the Id that CreateOfficeObject sets on the object, or the reference
                // will not resolve when signing.
                Reference officeReference = new Reference("#" + Utils.OfficeObjectID);

                // The signature ID is passed both into the office object XML and here, so both
                // must come from the same value.
                dsm.Sign(partsToSign, Cert, relationshipsToSign, signatureID, new DataObject[] { officeObject }, new Reference[] { officeReference });
                result = true;
            }
            catch (Exception ex)
            {                
                // Rethrowing this way resets the stack trace to this method.
                throw ex;
            }
            finally
            {
                // Closing the package writes the signature part back to the file, so it must
                // happen even when signing fails.
                if (package != null)
                    package.Close();
            }

            return result;
        }
        #endregion



    }
}
