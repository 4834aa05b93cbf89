/*
 * Signs an Office Open XML package in place with an X.509 certificate, using the platform's
 * package digital signature manager. SignOfficeDocument opens the file and passes the package to
 * SignPackage. SignPackage gathers every part and relationship reachable from the main
 * officeDocument relationship through the recursive AddSignableItems, adds a custom Office object
 * built by CreateOfficeObject, and signs. A static tick counter runs during signing so the elapsed
 * ticks can be added to the requested signing date. All state is static, so concurrent calls share
 * the counter and timer.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.IO.Packaging;
using System.Collections.Generic;
using ValvaRo.Utils;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Runtime.CompilerServices;
using DataObject = System.Security.Cryptography.Xml.DataObject;

namespace ValvaRo.IVAN
{
    public class OfficeSinger
    {
        #region logic of Timestamp

        /// <summary>
        /// Counts timer ticks during the current signing and is reset to zero at the start of each
        /// SignOfficeDocument call.
        /// </summary>
        public static int count;
        public static DateTime currentDateTime;
        /// <summary>
        /// Log file that receives the message and stack trace of any exception raised while
        /// signing.
        /// </summary>
        public static string fileLog = "Error_Office.txt";

        public static bool KyGiaLap;
        private static Rectangle rectParent;
        private static CmsSigner signer;
        private static Timer timer;
        private static Timer timerCounter;
        public static string Tittle = "Sign Office Document";

        /// <summary>
        /// Signs the specified Office file with the given certificate
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SignOfficeDocument(String path, X509Certificate2 certificate, DateTime signDate)
        {
            // The counter is reset before the timer starts, otherwise ticks from an earlier call
            // would be added to this signing date.
            count = 0;
            timerCounter = new Timer();
            // With a one-millisecond interval, each tick is treated as one millisecond when the
            // count is later added to the date.
            timerCounter.Interval = 1;
            timerCounter.Tick += new EventHandler(timerCounter_Tick);
            timerCounter.Enabled = true;

            bool result;
            SystemTime signedTime = new SystemTime
            {
                Year = (ushort)signDate.Year,
                Month = (ushort)signDate.Month,
                DayOfWeek = (ushort)signDate.DayOfWeek,
                Day = (ushort)signDate.Day,
                Hour = (ushort)signDate.Hour,
                Minute = (ushort)signDate.Minute,
                Second = (ushort)signDate.Second,
                Millisecond = (ushort)signDate.Millisecond
            };
            DateTime adjustedTime = signDate;
            try
            {
                timerCounter.Start();
                // Opened from a path alone, the existing file is opened for reading and writing,
                // so the signature is written back into the same file.
                using (Package package = Package.Open(path))
                {
                    SignPackage(package, certificate);
                }
                result = true;
            }
            catch (Exception ex) {
                ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "OfficeSinger", "");
                result = false;
            } finally
            {
                timerCounter.Enabled = false;
                timerCounter.Dispose();
                // Elapsed ticks are added as milliseconds; for example, 40 ticks moves
                // 10:00:00.000 to 10:00:00.040.
                adjustedTime = adjustedTime.AddMilliseconds(count);
                signedTime.Year = (ushort)adjustedTime.Year;
                signedTime.Month = (ushort)adjustedTime.Month;
                signedTime.DayOfWeek = (ushort)adjustedTime.DayOfWeek;
                signedTime.Day = (ushort)adjustedTime.Day;
                signedTime.Hour = (ushort)adjustedTime.Hour;
                signedTime.Minute = (ushort)adjustedTime.Minute;
                signedTime.Second = (ushort)adjustedTime.Second;
                signedTime.Millisecond = (ushort)currentDateTime.Millisecond;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SignPackage(Package package, X509Certificate2 cert)
        {
            bool result = false;
            var partsToSign = new List<Uri>();
            var relationshipToSign = new List<PackageRelationshipSelector>();
            // Only package-level relationships of the main document type are walked, and
            // everything they reach directly or indirectly is collected.
            foreach (PackageRelationship relation in package.GetRelationshipsByType("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"))
            {
                AddSignableItems(relation, partsToSign, relationshipToSign);
            }
            var signatureManager = new PackageDigitalSignatureManager(package);

            // The signing certificate is stored inside the signature part, so a verifier needs no
            // separate copy of it.
            signatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;
            signatureManager.TimeFormat = "YYYY-MM-DDThh:mm:ss.sTZD";

            string signatureId = "idPackageSignature";
            string manifestHashAlgorithm = CONST.ALGO_ID_DIGEST_SHA256;

            // The Office object is passed as an extra signed object, and the reference below
            // points at its Id so its content is covered by the signature digest.
            DataObject serverObject = CreateOfficeObject(signatureId, manifestHashAlgorithm);

            // This URI must match the Id that CreateOfficeObject assigns to the data object.
            Reference reference = new Reference("#idOfficeObject");

            // Sign and save
            signatureManager.Sign(partsToSign, cert, relationshipToSign, signatureId, new[] { serverObject }, new[] { reference });
            package.Close();

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DataObject CreateOfficeObject(string SignatureID, string ManifestHashAlgorithm)
        {
            var signedDataXml = new XmlDocument();

            // The resource template receives the signature id as placeholder 0 and the manifest
            // hash algorithm as placeholder 1.
            signedDataXml.LoadXml(string.Format(Resources.OfficeObject, SignatureID, ManifestHashAlgorithm));
            var dataObject = new DataObject();
            dataObject.LoadXml(signedDataXml.DocumentElement);
            dataObject.Id = "idOfficeObject";
            return dataObject;
        }

        /// <summary>
        /// Adds the parts and relationships
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddSignableItems(PackageRelationship relationship, List<Uri> partsToSign, List<PackageRelationshipSelector> relationshipsToSign)
        {
            // Each relationship is selected by its own Id, so only that relationship is signed and
            // not every relationship of its source.
            var sel = new PackageRelationshipSelector(relationship.SourceUri, PackageRelationshipSelectorType.Id, relationship.Id);
            relationshipsToSign.Add(sel);

            // External targets are not package parts, so for them only the relationship itself is
            // signed.
            if (relationship.TargetMode == TargetMode.Internal)
            {
                PackagePart relatedPart = relationship.Package.GetPart(PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));
                // The Contains check stops the walk at parts already collected. This keeps each
                // part in the list once and ends the recursion when relationships form a cycle.
                if (!partsToSign.Contains(relatedPart.Uri))
                {
                    partsToSign.Add(relatedPart.Uri);
                    foreach (PackageRelationship innerRelationship in relatedPart.GetRelationships())
                    {
                        AddSignableItems(innerRelationship, partsToSign, relationshipsToSign);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void timerCounter_Tick(object sender, EventArgs e)
        {
            // Runs on each timer tick while signing is in progress.
            count++;
        }

        /// <summary>
        /// Sequential layout keeps the eight ushort fields in their declared order, which matches
        /// the Win32 SYSTEMTIME structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SystemTime
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Millisecond;
        }
        #endregion
    }
}
