/*
 * Builds XML dossiers and signs XML in two ways. Sign_Enveloped_BH signs in one step with the
 * certificate's own private key and appends an enveloped Signature to the document. CreateDigest
 * and insertSignature split signing into two steps: CreateDigest has IvanSigner add signature
 * markup, then returns the hash of the canonical last SignedInfo together with the prepared XML in
 * xmlSigned. A caller later passes that XML and the externally produced value to insertSignature,
 * which fills the last SignatureValue. GetHoSoIVAN and GetHoSoDKLD serialize dossier object trees
 * to UTF-8 XML bytes and return null on any exception. TaoGiaoDichToKhai flattens organization
 * fields into one delimited string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using ValvaRo.Utils;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Xml;
using System.Runtime.CompilerServices;

namespace ValvaRo.IVAN
{
    public class IvanSign
    {
        private static CmsSigner signer;
        /// <summary>
        /// Log file that CreateDigest writes to through ErrorLog when a tag is missing or an
        /// exception is caught.
        /// </summary>
        public static string fileLog = "log_debug/err_2023_05_16.txt";
        /// <summary>
        /// Field separator for TaoGiaoDichToKhai; a reader splitting on it depends on the fixed
        /// field order.
        /// </summary>
        public static string SPLIT_CONTENT_MESSAGE_CHAR = "<‡>";
        public static string NEWLINE_SPLIT_CHAR = "<browserNEWLINE/>";

        /// <summary>
        /// Created lazily by the first CreateDigest call and then shared by all later calls in the
        /// process, because it is static.
        /// </summary>
        private static RSACryptoServiceProvider privateKey = null;

        /// <summary>
        /// Returns "" on success or error text on failure, and leaves the resulting XML in
        /// xmlSigned. The cast on the private key throws if the certificate has no private key or
        /// holds a key of another type, and that exception goes into the catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Sign_Enveloped_BH(XmlDocument document, ref string xmlSigned, X509Certificate2 cert, string nodeKy, string sigId, string sigIdProperty, string nodeStart)
        {
            try
            {
                XmlElement SigningTime = null;
                // Assigned before any step that can fail, so the error text built in the catch
                // always contains the XML as it was before signing.
                xmlSigned = document.OuterXml;
                RSA key;
                key = (RSACryptoServiceProvider)cert.PrivateKey;
                document.PreserveWhitespace = true;
                // Looks up nodeStart/nodeKy through GetXmlNode. When there is no match, nodeKy is
                // created without a namespace and appended under the first nodeStart match.
                XmlNode node = GetXmlNode(document, "", nodeStart + "/" + nodeKy);
                if (node == null)
                {
                    node = document.CreateNode(XmlNodeType.Element, nodeKy, null);
                    // If nodeStart itself is missing, startNode is null and the append throws into
                    // the catch.
                    XmlNode startNode = document.SelectSingleNode(nodeStart);
                    startNode.AppendChild(node);
                }

                SignedXml signedXml = new SignedXml(document);
                signedXml.SigningKey = key;
                Signature XMLSignature = signedXml.Signature;
                XMLSignature.Id = sigId;

                // An empty Uri references the whole document. The enveloped transform leaves the
                // Signature element out of the digest, so appending it inside the document
                // afterwards does not change what was hashed.
                Reference reference = new Reference();
                reference.Uri = "";
                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(env);
                XMLSignature.SignedInfo.AddReference(reference);


                // KeyInfo carries both the RSA public key value and the certificate with its
                // subject name.
                KeyInfo kf = new KeyInfo();
                kf.AddClause(new RSAKeyValue(key));
                KeyInfoX509Data kinfo = new KeyInfoX509Data(cert);
                kinfo.AddSubjectName(cert.Subject);
                kf.AddClause(kinfo);

                XMLSignature.KeyInfo = kf;

                // Builds an Object holding SigningTime > QualifyingProperty > SigningTime. Target
                // "#"+sigId points back at the Id given to the Signature element above. The time
                // is UTC in the sortable "s" format, yyyy-MM-ddTHH:mm:ss.
                SigningTime = document.CreateElement("SigningTime");
                SigningTime.SetAttribute("Id", sigIdProperty);
                DataObject dataObject = new DataObject();
                XmlElement signingTimeValue = document.CreateElement("SigningTime", CONST.OID_XMLDSIG);
                signingTimeValue.InnerText = DateTime.Now.ToUniversalTime().ToString("s");
                XmlElement qualifyingProperty = document.CreateElement("QualifyingProperty");
                qualifyingProperty.SetAttribute("Target", "#" + sigId);
                qualifyingProperty.AppendChild(signingTimeValue);

                SigningTime.AppendChild(qualifyingProperty);
                dataObject.Data = SigningTime.SelectNodes(".");
                XMLSignature.AddObject(dataObject);
                // ComputeSignature must run before GetXml; the resulting element is attached under
                // node only afterwards.
                signedXml.ComputeSignature();
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                node.AppendChild(xmlDigitalSignature);
                xmlSigned = document.OuterXml;

                return "";
            }
            catch (Exception ex)
            {
                return String.Format("Error: {0}\n{1}\n{2}", ex.Message, ex.ToString(), xmlSigned);
            }
        }

        /// <summary>
        /// Prefixes every path step with "ns:", bound to the given namespace name, and makes the
        /// path absolute. For example "a/b" becomes "/ns:a/ns:b". Every "/" is rewritten, including
        /// any inside predicates or a "//".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static XmlNode GetXmlNode(XmlDocument xDoc, string name, string xPath)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(xDoc.NameTable);
            ns.AddNamespace("ns", name);

            if (!xPath.StartsWith("/")) xPath = "/" + xPath;
            return xDoc.SelectSingleNode(xPath.Replace("/", "/ns:"), ns);
        }

        /// <summary>
        /// Fills a fixed IVAN identity and organization type, takes all other values from
        /// thongTinToChuc, and wraps the declarations list as ToKhais. The tree is serialized with
        /// CompressFile.GenerateXML. Any exception, including a null thongTinToChuc, yields null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetHoSoIVAN(List<BaoHiemDienTuThongTinHoSoFileToKhai> dsToKhai, ThongTinToChuc thongTinToChuc)
        {
            try {
                NoiDung noiDung = new NoiDung();

                BaoHiemDienTuThongTinIVAN iVAN = new BaoHiemDienTuThongTinIVAN
                {
                    MaIVAN = "BHXH000",
                    TenIVAN = "Cổng dữ liệu Bảo hiểm xã hội Việt Nam"
                };
                noiDung.ThongTinIVAN = iVAN;

                BaoHiemDienTuThongTinDonVi donVi = new BaoHiemDienTuThongTinDonVi
                {
                    TenDoiTuong = thongTinToChuc.ten_to_chuc,
                    MaSoBHXH = thongTinToChuc.ma_don_vi,
                    LoaiDoiTuong = "Doanh nghiệp",
                    MaSoThue = thongTinToChuc.tax_code,
                    NguoiKy = thongTinToChuc.ten_nguoi_ky,
                    DienThoai = thongTinToChuc.dien_thoai,
                    CoQuanQuanLy = thongTinToChuc.ma_cqql
                };
                noiDung.ThongTinDonVi = donVi;

                BaoHiemDienTuThongTinHoSo thongTinHoSo = new BaoHiemDienTuThongTinHoSo
                {
                    TenThuTuc = thongTinToChuc.ten_thu_tuc,
                    MaThuTuc = thongTinToChuc.ma_thu_tuc,
                    KyKeKhai = thongTinToChuc.ky_ke_khai,
                    NgayLap = thongTinToChuc.ngay_lap,
                    SoLuongFile = thongTinToChuc.so_luong_file,
                    QuyTrinhISO = "",
                    ToKhais = dsToKhai
                };
                noiDung.ThongTinHoSo = thongTinHoSo;

                // CKy_Dvi is left empty here.
                Hoso hoso = new Hoso
                {
                    CKy_Dvi = "",
                    NoiDung = noiDung
                };

                string xmlData = CompressFile.GenerateXML(hoso);
                return Encoding.UTF8.GetBytes(xmlData);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Produces 19 fields in fixed order. The three separators after key leave fields two and
        /// three empty. Field nine is a composite id; for example, key "K1" and ma_thu_tuc "600"
        /// give "BHXH000_K1_600". Null fields become empty text, and the timestamp uses the current
        /// culture's DateTime format.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string TaoGiaoDichToKhai(ThongTinToChuc thongTinToChuc)
        {
            return thongTinToChuc.key + SPLIT_CONTENT_MESSAGE_CHAR + SPLIT_CONTENT_MESSAGE_CHAR + SPLIT_CONTENT_MESSAGE_CHAR +
                        thongTinToChuc.ma_thu_tuc + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.ten_thu_tuc + SPLIT_CONTENT_MESSAGE_CHAR +
                        thongTinToChuc.ky_ke_khai + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.ngay_lap + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.so_luong_file + SPLIT_CONTENT_MESSAGE_CHAR +
                        string.Format("{0}_{1}_{2}", "BHXH000", thongTinToChuc.key, thongTinToChuc.ma_thu_tuc) + SPLIT_CONTENT_MESSAGE_CHAR +
                        thongTinToChuc.username + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.to_chuc_id + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.ten_to_chuc
                        + SPLIT_CONTENT_MESSAGE_CHAR + DateTime.Now.ToString() + SPLIT_CONTENT_MESSAGE_CHAR + "Doanh nghiệp" + SPLIT_CONTENT_MESSAGE_CHAR
                        + thongTinToChuc.ma_don_vi + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.tax_code + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.ma_cqql + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.email + SPLIT_CONTENT_MESSAGE_CHAR + thongTinToChuc.group_staff_info;
        }

        /// <summary>
        /// Copies the registration fields one by one into NoiDungDK and serializes a HosoDKLD with
        /// an empty CKy_Dvi. Any exception yields null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetHoSoDKLD(List<BaoHiemDienTuThongTinHoSoFileToKhai> dsToKhai, NoiDungDKLD noiDungDKLD)
        {
            try {
                NoiDungDK noiDungDK = new NoiDungDK();
                noiDungDK.TenCoQuan = noiDungDKLD.TenCoQuan;
                noiDungDK.MaCoQuan = noiDungDKLD.MaCoQuan;
                noiDungDK.LoaiDoiTuong = noiDungDKLD.LoaiDoiTuong;
                noiDungDK.TenDoiTuong = noiDungDKLD.TenDoiTuong;
                noiDungDK.MaSoThue = noiDungDKLD.MaSoThue;
                noiDungDK.MaSoBHXH = noiDungDKLD.MaSoBHXH;
                noiDungDK.DienThoai = noiDungDKLD.DienThoai;
                noiDungDK.Email = noiDungDKLD.Email;
                noiDungDK.NguoiLienHe = noiDungDKLD.NguoiLienHe;
                noiDungDK.DiaChi = noiDungDKLD.DiaChi;
                noiDungDK.DiaChiLienHe = noiDungDKLD.DiaChiLienHe;
                noiDungDK.DienThoaiLienHe = noiDungDKLD.DienThoaiLienHe;
                noiDungDK.NgayLap = noiDungDKLD.NgayLap;
                noiDungDK.NgayDangKy = noiDungDKLD.NgayDangKy;
                noiDungDK.MaIVan = noiDungDKLD.MaIVan;
                noiDungDK.TenIVan = noiDungDKLD.TenIVan;
                noiDungDK.PTNhanKetQua = noiDungDKLD.PTNhanKetQua;
                noiDungDK.ToKhais = dsToKhai;

                HosoDKLD hosoDKLD = new HosoDKLD
                {
                    CKy_Dvi = "",
                    NoiDung = noiDungDK
                };

                string xmlData = CompressFile.GenerateXML(hosoDKLD);
                // Rewrites each self-closing int element as an explicit start and end tag pair.
                // The two forms are equivalent XML but differ as text.
                xmlData = xmlData.Replace("<int/>", "<int></int>");

                return Encoding.UTF8.GetBytes(xmlData);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds signature markup into the document, then returns the digest of the last
        /// SignedInfo element for the token to sign. xmlSigned receives the prepared XML; null is
        /// returned when tags are missing, no such element exists, or an exception is logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] CreateDigest(XmlDocument xmlDocument, ref string xmlSigned, X509Certificate[] chain, string digestAlg, string signingTime, string dataTag, string signatureTag)
        {
            // Stays null when dataTag is empty, and is passed on as null to signDocumentV2.
            string dataId = null;

            if (privateKey == null)
            {
                privateKey = new RSACryptoServiceProvider(1024);
            }

            // The tag checks and the Id assignment run only when dataTag is given. Otherwise
            // signatureTag is not checked before signing.
            if (dataTag != null && dataTag.Length > 0)
            {
                if (xmlDocument.GetElementsByTagName(dataTag) == null || xmlDocument.GetElementsByTagName(dataTag).Count == 0)
                {
                    ErrorLog.WriteToErrorLog(fileLog, "Không tìm thấy DataTagName", "", CONST.EASYCA_EXCEPTION, "");
                    return null;
                }

                if (xmlDocument.GetElementsByTagName(signatureTag) == null || xmlDocument.GetElementsByTagName(signatureTag).Count == 0)
                {
                    ErrorLog.WriteToErrorLog(fileLog, "Không tìm thấy SignatureTagName", "", CONST.EASYCA_EXCEPTION, "");
                    return null;
                }

                // Only the first element with dataTag is used.
                XmlNode data = xmlDocument.GetElementsByTagName(dataTag).Item(0);

                // GetAttribute returns "" when the attribute is absent. In that case a new GUID is
                // written into the document as the element's Id, so the returned XML carries it.
                dataId = ((XmlElement)data).GetAttribute("Id");
                if (dataId == null || dataId.Trim().Length == 0)
                {
                    dataId = Guid.NewGuid().ToString();
                    ((XmlElement)data).SetAttribute("Id", dataId);
                }
            }

            try
            {
                // An empty or null chain throws here. The exception is logged and null is
                // returned.
                IvanSigner signer = new IvanSigner(privateKey, chain[0]);
                SignedXml signatureValue = signer.getSignatureV2(xmlDocument, signatureTag, signingTime, dataId, digestAlg);

                // These edits run after IvanSigner builds the markup and before the digest is
                // taken, so the hashed SignedInfo is the one present after them.
                SignXmlSynchronous.replace(xmlDocument, "EncapsulatedX509Certificate", "", "");
                SignXmlSynchronous.replace(xmlDocument, "X509Certificate", "", "");
                SignXmlSynchronous.addId(xmlDocument, "SignedProperties", "SignedProperties");
                SignXmlSynchronous.addXmlns(xmlDocument, "SigningTime", "");
                XmlNodeList list = xmlDocument.GetElementsByTagName("SignedInfo");
                XmlNode signedInfoNode = null;
                if (list.Count != 0)
                {
                    // The last match is the SignedInfo furthest down in document order.
                    // insertSignature likewise writes into the last SignatureValue.
                    signedInfoNode = list.Item(list.Count - 1);
                    byte[] digest = GetDigest(signedInfoNode, digestAlg);
                    // xmlSigned is set only on this success path; it is the input insertSignature
                    // expects.
                    xmlSigned = xmlDocument.OuterXml;
                    return digest;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, CONST.EASYCA_EXCEPTION, "");
            }

            return null;
        }

        /// <summary>
        /// Canonicalizes the node in a standalone document that carries the namespace
        /// declarations inherited from its ancestors, as a verifier's canonical form does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] GetDigest(XmlNode signedInfoNode, string digestAlgorithm)
        {
            // Loading OuterXml alone would lose namespaces declared on ancestors. The loop re-adds
            // those declarations to the copy's root before canonicalization.
            XmlDocument temp = new XmlDocument();
            temp.LoadXml(signedInfoNode.OuterXml);
            for (XmlNode parent = signedInfoNode.ParentNode; parent is XmlElement; parent = parent.ParentNode)
            {
                foreach (XmlAttribute attribute in parent.Attributes)
                {
                    // The nearest declaration of a prefix wins, as in the document itself.
                    if ((attribute.Prefix == CONST.XM_XMLNS || attribute.Name == CONST.XM_XMLNS) && !temp.DocumentElement.HasAttribute(attribute.Name))
                        temp.DocumentElement.SetAttribute(attribute.Name, attribute.Value);
                }
            }
            // Inclusive C14N without comments. The canonical stream is read as text and re-encoded
            // as UTF-8 before hashing.
            XmlDsigC14NTransform c14nTransform = new XmlDsigC14NTransform();
            c14nTransform.LoadInput(temp);

            String canonicalXml = new StreamReader((Stream)c14nTransform.GetOutput(
            typeof(Stream))).ReadToEnd();

            // Returns null when digestAlgorithm matches neither supported constant.
            return encodeData(Encoding.UTF8.GetBytes(canonicalXml), digestAlgorithm);
        }

        /// <summary>
        /// Compares the algorithm to the constants with exact, case-sensitive Equals. SHA-1 yields
        /// 20 bytes and SHA-256 yields 32 bytes; any other name yields null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] encodeData(byte[] orginalData, String algorithm)
        {
            byte[] hash = null;
            if (CONST.HASH_ALGORITHM_SHA1.Equals(algorithm))
            {
                SHA1 sha1 = new SHA1Managed();
                hash = sha1.ComputeHash(orginalData);
            }
            else if (CONST.HASH_ALGORITHM_SHA256.Equals(algorithm))
            {
                SHA256 sha256 = new SHA256Managed();
                hash = sha256.ComputeHash(orginalData);
            }

            return hash;
        }

        /// <summary>
        /// Writes signHash into the SignatureValue of the last Signature element. Throws when
        /// SignatureValue is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] insertSignature(string xmlSigned, string signHash)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // Whitespace is preserved while loading so the text around SignedInfo stays as it was
            // when CreateDigest hashed it.
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.LoadXml(xmlSigned);

            XmlNodeList signatureValueList = xmlDocument.GetElementsByTagName("SignatureValue");
            if (signatureValueList.Count == 0)
            {
                throw new Exception("SignatureValue Element is required");
            }

            XmlNode signatureValueNode = signatureValueList.Item(signatureValueList.Count - 1);

            if (signatureValueNode != null)
            {
                // signHash is stored as the element's text exactly as given.
                signatureValueNode.InnerText = signHash;
                return Encoding.UTF8.GetBytes(xmlDocument.InnerXml);
            }
            return null;
        }

        /// <summary>
        /// Decodes base64 certificate bytes. Bad base64 or bad certificate data writes the message
        /// to the console and returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static X509Certificate GetX509Cert(string CertStr)
        {
            try
            {
                byte[] CertBytes = Convert.FromBase64String(CertStr);
                return new X509Certificate(CertBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
                return null;
            }
        }
    }
}
