/*
 * Receives requests from a browser extension and signs data with a certificate from the current
 * user's personal store, sending every answer back through a callback. OpenStandardStreamIn is the
 * entry point: it checks the raw message, stores the extension nonce, then either opens the
 * certificate picker or dispatches on the command to one signing routine. Each signing routine
 * first calls GetPrivateKey with the stored certBase64, which fills the shared certificate, key
 * and hash-algorithm fields. The routines then sign raw hashes, XML documents, PDFs or Office
 * files, and some build and submit a dossier through the shared service client. Replies and errors
 * are built as JSON-shaped strings that carry the nonce. Because most of this state is static, a
 * value such as the serial or the version lasts across calls until something overwrites it.
 */
using ValvaRo.IVAN;
using ValvaRo.ServiceReference;
using ValvaRo.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Core.SignServer;
using Core.SignServer.Common;
using Core.SignServer.LibPdf;
using RestSharp;

namespace ValvaRo
{
    /// <summary>
    /// Holds one callback and window handle per instance, but most signing state is static, so
    /// every instance in the process shares the selected certificate data, nonce, algorithm name
    /// and key provider.
    /// </summary>
    public class TokenSigning
    {
        /// <summary>
        /// Set by GetPrivateKey and used only by Sign for hash signing through an OID. Release
        /// disposes it, and the next GetPrivateKey call replaces it.
        /// </summary>
        static RSACryptoServiceProvider rsaCryptoService = null;
        //Cert base64 truyen xuong
        static string certBase64;
        /// <summary>
        /// Written only by SelectCertificate. Signing replies echo it, so before the picker has run
        /// in this process it is null, and string concatenation renders that as an empty value.
        /// </summary>
        static string certSerial;
        /// <summary>
        /// Updated from every message that passes the key checks, and embedded in every reply built
        /// by the two output methods.
        /// </summary>
        static string extensionNonce;
        /// <summary>
        /// The only output channel: every reply or error string produced by this class is handed to
        /// this delegate.
        /// </summary>
        Action<string> _responseCallback;
        /// <summary>
        /// Used as the owner window of the certificate selection dialog.
        /// </summary>
        IntPtr _hwndParent;
        /// <summary>
        /// Filled from the local version file by GetVersionSignTool and read by the getversion
        /// command and the picker reply.
        /// </summary>
        static string version;
        /// <summary>
        /// A single service client shared across all instances, used by both dossier routines to
        /// submit signed content.
        /// </summary>
        static ServicesClient client = new ServicesClient();
        /// <summary>
        /// Instance field set by GetPrivateKey to the store certificate whose serial matches
        /// certBase64. The XML, PDF and Office paths all call GetRSAPrivateKey on it.
        /// </summary>
        X509Certificate2 certificate = null;
        /// <summary>
        /// Set by GetPrivateKey from the matched certificate's signature algorithm name. If that
        /// name is null, the field keeps the value an earlier call left behind.
        /// </summary>
        static string _hashAlgorithmName;

        /// <summary>
        /// Only stores the reply callback and the dialog owner handle; no certificate or key is
        /// loaded until a command arrives.
        /// </summary>
        public TokenSigning(Action<string> responseCallback, IntPtr hwndParent)
        {
            _responseCallback = responseCallback;
            _hwndParent = hwndParent;
        }

        /// <summary>
        /// Runs the file-XML batch and turns any exception into a reply, so failures from that path
        /// do not leave OpenStandardStreamIn. A message containing the cancel text becomes a
        /// KEY_CANCELLED reply; anything else becomes KEY_INVALID with the exception text appended.
        /// </summary>
        private void SignWithJArray(JArray arrayInput)
        {
            try
            {
                SignFileXmlArray(arrayInput);
            }
            catch (Exception exc)
            {
                // Cancellation is detected by a substring match on the message, so wrapping
                // exceptions elsewhere must keep the original message text for this branch to be
                // chosen.
                if (exc.Message.Contains(ErrorMessage.Cancelled_By_User))
                    OpenErrorStandardStreamOut(ErrorMessage.Cancelled_By_User, MessageState.KEY_CANCELLED);
                else
                    OpenErrorStandardStreamOut("Lỗi: " + exc.Message, MessageState.KEY_INVALID);
            }
        }

        /// <summary>
        /// Returns 0 when a message was accepted and dispatched, and 1 when it was rejected before
        /// parsing. An accepted message with an unknown command still returns 0 and sends no reply.
        /// </summary>
        public int OpenStandardStreamIn(string message)
        {
            // An empty or whitespace-only message is rejected without any callback, because there
            // is no nonce yet to address a reply to.
            if (string.IsNullOrWhiteSpace(message))
            {
                return 1; //fail
            }

            // Both required keys only have to appear somewhere in the raw text. The error reply
            // sent here still carries the nonce of the previous message, because extensionNonce is
            // only updated after this check.
            if (!message.Contains(CONST.MessageFromChrome) || !message.Contains(CONST.ExtensionNonce))
            {
                OpenErrorStandardStreamOut("Vui lòng sử dụng Tiện ích mở rộng để mở ứng dụng ký số.", MessageState.KEY_INVALID);
                return 1;
            }
            else
            {
                // Every backslash is deleted before parsing. For example, the text {\"a\":\"b\"}
                // becomes {"a":"b"}, which the deserializer below can read as an object.
                string[] removeList = new string[] { "\\" };
                foreach (var item in removeList)
                {
                    message = message.Replace(item, string.Empty);
                }

                // Parsing is not wrapped in a try block, so malformed JSON throws out of this
                // method to its caller.
                JObject obj = JsonConvert.DeserializeObject<JObject>(message);
                string streamMessge = obj[CONST.MessageFromChrome].Value<string>();

                // The nonce is stored before any dispatch, so every reply produced from here on,
                // success or error, carries this message's nonce.
                extensionNonce = obj[CONST.ExtensionNonce].Value<string>();

                // When the inner message contains the window-token marker, the certificate picker
                // runs and the method returns without reading any command key.
                if (streamMessge.Contains(CONST.MessageSignServerUsingWindowToken))
                {
                    GetCertSerial();
                    return 0;
                }

                // The command is lower-cased before the switch, so "CertBase64" and "certbase64"
                // select the same branch.
                string command = obj[CONST.ActionCommand].Value<string>();
                switch (command.ToLower())
                {
                    // The data key always carries the signer certificate as base64, and it is
                    // stored first because every signing routine reads certBase64. A hash list
                    // sent as an array goes to the compressed-XML batch path, and a single string
                    // goes to one-hash signing. Any other token type matches neither test and
                    // produces no reply.
                    case "certbase64":
                        certBase64 = obj[CONST.data].Value<string>();
                        if (obj[CONST.dataHashListBase64].Type == JTokenType.Array)
                            SignWithJArray(obj[CONST.dataHashListBase64].Value<JArray>());
                        else if (obj[CONST.dataHashListBase64].Type == JTokenType.String)
                            SignXMLData(obj[CONST.dataHashListBase64].Value<string>());

                        break;
                    // Each array element is a base64 hash that is signed directly with the
                    // certificate's RSA key.
                    case "certbase64hashpdf":
                        certBase64 = obj[CONST.data].Value<string>();
                        SignHash_PdfWithArray(obj[CONST.dataHashListBase64].Value<JArray>());
                        break;
                    // Each array element is an encrypted JSON hash object; the signed list is
                    // encrypted again into a single reply entry.
                    case "certbase64hashcontract":
                        certBase64 = obj[CONST.data].Value<string>();
                        SignHash_ContractWithArray(obj[CONST.dataHashListBase64].Value<JArray>());
                        break;
                    // Runs the mixed Xml/Pdf/Office/Node batch that ends in a dossier submission.
                    // This routine rethrows its own errors, so they leave this method.
                    case "xmlpdf":
                        certBase64 = obj[CONST.data].Value<string>();
                        SignXML_PdfWithJArray(obj[CONST.dataHashListBase64].Value<JArray>());
                        break;
                    // Runs the inline-XML and PDF batch whose dossier is built with GetHoSoDKLD
                    // and submitted without credentials.
                    case "signclient":
                        certBase64 = obj[CONST.data].Value<string>();
                        SignFirstRegistrationArray(obj[CONST.dataHashListBase64].Value<JArray>());
                        break;
                    case "getversion":
                        GetVersionSignTool();
                        // GetVersionSignTool is not wrapped here, so a missing or unreadable
                        // version file throws out of this method instead of producing a reply.
                        OpenStandardMessageStreamOut("{\"vrs\":\"" + version + "\"}", MessageState.KEY_VALID);
                        break;
                }

                return 0; //success
            }

        }

        /// <summary>
        /// Builds the reply by plain concatenation, in the shape {"nonceKey" : "nonce","resultKey":
        /// result,"messageKey": "msgdata"}. The result value is inserted without quotes, so
        /// MessageState values must already be valid JSON literals, while msgdata is placed as-is
        /// between quotes.
        /// </summary>
        private void OpenErrorStandardStreamOut(string msgdata, string result)
        {
            string startStringMessgeData = "{\"" + CONST.ExtensionNonce + "\" : \"";
            string middleStringResult = "\",\"" + CONST.StringResultData + "\": " + result + ",\"" + CONST.StringMessgeData + "\": \"";
            string endStringMessgeData = "\"}";
            string data = startStringMessgeData + extensionNonce + middleStringResult + msgdata + endStringMessgeData;

            _responseCallback(data);
        }

        /// <summary>
        /// Uses the same layout as the error builder; the message text is placed as-is between the
        /// quotes after the message key, and result again goes in unquoted.
        /// </summary>
        private void OpenStandardMessageStreamOut(string message, string result)
        {
            string startStringMessgeData = "{\"" + CONST.ExtensionNonce + "\" : \"";
            string middleStringResult = "\",\"" + CONST.StringResultData + "\": " + result + ",\"" + CONST.StringMessgeData + "\": \"";
            string endStringMessgeData = "\"}";

            string data = startStringMessgeData + extensionNonce + middleStringResult + message + endStringMessgeData;

            _responseCallback(data);
        }

        /// <summary>
        /// Shows the system certificate picker over the current user's personal store and records
        /// the chosen certificate's serial and its DER encoding as base64 in the static fields.
        /// </summary>
        private void SelectCertificate()
        {
            try
            {
                #region prevent cert dialog lost focus

                // A background thread raises the current process to the top after 500 ms. The
                // dialog call below blocks this thread, so the raise has to run elsewhere, and the
                // delay lets the dialog open first.
                var process = Process.GetCurrentProcess();
                new Thread(() =>
                {
                    // Marking the thread as background keeps it from holding the process open if
                    // it is still sleeping when everything else has finished.
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(500);
                    ProcessManager.SetProcessAlwaysTop(process);
                })
                .Start();

                #endregion

                X509Store storex = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                storex.Open(OpenFlags.ReadOnly);

                // Single selection means the returned collection holds at most one certificate;
                // dismissing the dialog returns an empty collection rather than throwing.
                X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(storex.Certificates, "Chọn chứng thư số ký giấy", "Vui lòng chọn chứng thư số để thực hiện ký giấy", X509SelectionFlag.SingleSelection, _hwndParent);
                // With nothing chosen, the store is closed before the throw, and the exception
                // message becomes the error text that GetCertSerial reports.
                if (collection.Count <= 0)
                {
                    storex.Close();
                    throw new Exception("Bạn chưa chọn chứng thư số!");
                }

                // The enumerator is advanced once to reach the only selected item. Both the serial
                // and the exported certificate come from that same item.
                var x509Enum = collection.GetEnumerator();
                x509Enum.MoveNext();
                certSerial = x509Enum.Current.SerialNumber;
                certBase64 = Convert.ToBase64String(x509Enum.Current.Export(X509ContentType.Cert));

                storex.Close();
            }
            catch (Exception)
            {
                // Rethrows unchanged, so GetCertSerial receives the original message for its
                // cancel check.
                throw;
            }
        }

        /// <summary>
        /// Runs the picker and then reads the tool version. Any failure in either step becomes an
        /// error reply and the method returns early, so the success reply is sent only when both
        /// steps worked.
        /// </summary>
        private void GetCertSerial()
        {
            try
            {

                SelectCertificate();
                GetVersionSignTool();

            }
            catch (Exception exc)
            {
                if (exc.Message.Contains(ErrorMessage.Cancelled_By_User))
                {
                    OpenErrorStandardStreamOut(ErrorMessage.Cancelled_By_User, MessageState.KEY_CANCELLED);
                }
                else
                {
                    OpenErrorStandardStreamOut("Lỗi: " + exc.Message, MessageState.KEY_INVALID);
                }

                return;
            }

            // On success the message is a nested object, for example
            // {"<base64Key>":"MIIC...","<serialKey>":"0A1B","vrs":"2"}, built from the fields that
            // the two calls above just set.
            OpenStandardMessageStreamOut("{\"" + CONST.StringBase64 + "\":\"" + certBase64 + "\",\"" + CONST.StringSerialCert + "\":\"" + certSerial + "\",\"vrs\":\"" + version + "\"}", MessageState.KEY_VALID);
        }

        /// <summary>
        /// Finds the store certificate whose serial matches the certificate given as base64, then
        /// sets certificate, rsaCryptoService and _hashAlgorithmName from it. Every signing routine
        /// calls this first, because all of them read these fields.
        /// </summary>
        private void GetPrivateKey(string certBase64Input, int counter = 0)
        {
            // Invalid base64 or certificate bytes throw here, before the try block, so the retry
            // logic below does not apply to them.
            byte[] rawData = Convert.FromBase64String(certBase64Input);
            X509Certificate cert = new X509Certificate(rawData);

            X509Store storex = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            storex.Open(OpenFlags.ReadOnly);
            // Chứng thư số không có trong kho thì không ký bằng khóa của lần trước
            certificate = null;
            rsaCryptoService = null;
            // If no store certificate matches, both fields stay null. Later calls on certificate
            // or rsaCryptoService then throw NullReferenceException inside the calling routine's
            // own error handling.
            try
            {
                foreach (X509Certificate2 item in storex.Certificates)
                {
                    // Serials are compared after upper-casing, so "0a1b" and "0A1B" count as the
                    // same certificate.
                    if (item.GetSerialNumberString().ToUpper() == cert.GetSerialNumberString().ToUpper())
                    {
                        certificate = item;
                        // If the private key is not an RSACryptoServiceProvider, the cast throws,
                        // and the catch below handles it.
                        rsaCryptoService = (RSACryptoServiceProvider)certificate.PrivateKey;
                        var algorithm = certificate.SignatureAlgorithm.FriendlyName;
                        if (algorithm != null)
                        {
                            // A friendly name that contains the SHA-1 constant selects SHA-1; any
                            // other name, including SHA-384 or SHA-512 ones, maps to SHA-256.
                            if (algorithm.Contains(CONST.HASH_ALGORITHM_SHA1))
                            {
                                _hashAlgorithmName = CONST.HASH_ALGORITHM_SHA1;
                            }
                            else
                            {
                                _hashAlgorithmName = CONST.HASH_ALGORITHM_SHA256;
                            }
                        }
                        // The scan stops at the first serial match, so if the store holds
                        // duplicates, the first one enumerated wins.
                        break;
                    }
                }
                storex.Close();
            }
            catch (Exception ex)
            {
                if (storex != null)
                {
                    storex.Close();
                }
                // Failures other than cancellation are retried by recursion while counter is below
                // 5. Starting from 0, that gives the original attempt plus five retries: the call
                // with counter 5 fails the test and throws.
                if (!ex.Message.Contains(ErrorMessage.Cancelled_By_User) && counter < 5)
                {
                    GetPrivateKey(certBase64Input, counter + 1);
                }
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Signs each base64 hash in the array through Sign, choosing the digest OID from the
        /// decoded length, then releases the key provider and replies with the list of signatures.
        /// </summary>
        private void SignXmlArray(JArray hashValue)
        {
            try
            {
                GetPrivateKey(certBase64);

                JArray resultSignList = new JArray();

                foreach (JToken s in hashValue.Children())
                {
                    // The decoded byte count picks the OID: for example, 32 bytes selects SHA-256
                    // and 20 bytes selects SHA-1.
                    int lengthHash = Convert.FromBase64String((string)s).Length;
                    string hashOID = GetOID(lengthHash);
                    string result = Sign((string)s, hashOID);
                    resultSignList.Add(result);
                }

                // The key provider is disposed before the reply is sent, on the success path as
                // well as in the catch below.
                Release();

                // Every double quote is removed from the JArray text, so ["QUJD","REVG"] is
                // rendered as an unquoted list such as [QUJD, REVG], keeping the JArray's own line
                // breaks.
                OpenStandardMessageStreamOut("{\"returnSignValueList\":" + resultSignList.ToString().Replace(@"""", string.Empty) + ",\"certbase64\":\"" + certBase64 + "\", \"" + CONST.StringSerialCert + "\":\"" + certSerial + "\"}", MessageState.KEY_VALID);
            }
            catch (Exception ex)
            {
                Release();
                // The rethrown exception keeps only the original message, which is enough for the
                // cancel check in the caller.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Signs a batch of compressed XML documents, one per array element. Each signed document
        /// is saved under the startup folder and returned compressed and base64-encoded. If the
        /// direct digest-and-sign path throws, Sign_Enveloped_BH is tried instead.
        /// </summary>
        private void SignFileXmlArray(JArray hashValue)
        {
            try
            {
                GetPrivateKey(certBase64);

                JArray resultSignList = new JArray();
                string msgSmartCA = "";

                foreach (JToken s in hashValue.Children())
                {
                    var strJtoken = (string)s;
                    // Each element has backtick-separated parts: part 0 is the compressed base64
                    // XML, part 1 is passed as the last argument of the fallback, and part 2 is
                    // the node handed to both signing paths. For example, "abc`X`Y" splits into
                    // three parts; fewer than three makes part[2] throw.
                    string[] part = strJtoken.Split('`');

                    // Whitespace is dropped while loading, then preservation is switched on, so
                    // all later processing works on the document as it was normalized at load
                    // time.
                    XmlDocument XmlDocumentInput = new XmlDocument { PreserveWhitespace = false };
                    string xmlData = Encoding.UTF8.GetString(CompressFile.Decompressbyte(Convert.FromBase64String(part[0])));
                    XmlDocumentInput.LoadXml(xmlData);
                    XmlDocumentInput.PreserveWhitespace = true;

                    string xmlSigned = string.Empty;
                    string dataTag = null;

                    X509Certificate xCert = IvanSign.GetX509Cert(certBase64);
                    // The chain passed to CreateDigest holds only the signer certificate itself.
                    X509Certificate[] certificateChain = new X509Certificate[] { xCert };

                    byte[] signedHash = null;
                    byte[] signature = null;
                    byte[] signatureValue = null;
                    string signatuNode = string.Empty;

                    // Output goes into a per-day folder under the application's startup path,
                    // named from the day, month and year. The file name adds a time stamp to the
                    // millisecond, so items in the same batch usually get distinct names.
                    string savePath = Application.StartupPath + @"\HoSoGiaoDich\ToKhai\" + DateTime.Now.ToString("ddMMyyyy") + "\\";
                    if (!Directory.Exists(savePath))
                    {
                        Directory.CreateDirectory(savePath);
                    }
                    string fileName = savePath + string.Format(@"\{0}{1}.xml", "HoSo_", DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));

                    try
                    {

                        // CreateDigest receives the algorithm GetAlgorithm derives from
                        // certBase64, plus a UTC time stamp. It returns the bytes to sign and
                        // fills xmlSigned, which insertSignature receives below once the signature
                        // exists.
                        signedHash = IvanSign.CreateDigest(
                        XmlDocumentInput,
                        ref xmlSigned,
                        certificateChain,
                        GetAlgorithm(certBase64),
                        DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
                        dataTag,
                        part[2]);

                        if (signedHash != null)
                        {
                            // The hash name passed to SignHash has to match the digest algorithm,
                            // so it follows _hashAlgorithmName, the value GetPrivateKey set, using
                            // PKCS#1 v1.5 padding.
                            using (RSA rsa = certificate.GetRSAPrivateKey())
                            {
                                if (_hashAlgorithmName == CONST.HASH_ALGORITHM_SHA1)
                                {
                                    signature = rsa.SignHash(signedHash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                                }
                                else
                                {
                                    signature = rsa.SignHash(signedHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // Any exception on the direct path starts the fallback. The fallback
                        // reparses the original XML text, so it does not work on the document
                        // object the direct path used.
                        try
                        {
                            XmlDocumentInput = new XmlDocument { PreserveWhitespace = false };
                            XmlDocumentInput.LoadXml(xmlData);
                            XmlDocumentInput.PreserveWhitespace = true;
                            // An empty return from Sign_Enveloped_BH means success, with the
                            // signed XML in signatuNode. A non-empty return is kept and sent back
                            // in the last field of the final reply.
                            msgSmartCA = IvanSign.Sign_Enveloped_BH(XmlDocumentInput, ref signatuNode, certificate, part[2], "", "", part[1]);
                            if (string.IsNullOrEmpty(msgSmartCA))
                                signatureValue = Encoding.UTF8.GetBytes(signatuNode);
                        }
                        catch (Exception exc)
                        {
                            // Fallback errors are only logged; signatureValue stays null, and the
                            // check below then ends the batch.
                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                        }
                    }

                    if (signature != null)
                    {
                        // Only the direct path sets signature; insertSignature places its base64
                        // form into the prepared xmlSigned and returns the signed document bytes.
                        signatureValue = IvanSign.insertSignature(xmlSigned, Convert.ToBase64String(signature));
                    }

                    // One item that cannot be signed stops the whole batch with an error reply. No
                    // reply is sent for the items already signed, although their files remain on
                    // disk.
                    if (signatureValue == null)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                        OpenErrorStandardStreamOut("Không thể tạo chữ ký số! Vui lòng kiểm tra lại", MessageState.KEY_INVALID);
                        return;
                    }

                    File.WriteAllBytes(fileName, signatureValue);

                    // The returned value is the signed XML compressed by CompressFile and then
                    // base64-encoded, matching the encoding of the input part 0.
                    JToken returnBase64 = Convert.ToBase64String(CompressFile.Compressbyte(signatureValue));
                    resultSignList.Add(returnBase64);
                }

                // The last reply field holds the fallback message from the most recent item that
                // took the fallback path, or an empty string if none did.
                OpenStandardMessageStreamOut("{\"returnSignValueList\":" + resultSignList.ToString().Replace(@"""", string.Empty) + ",\"certbase64\":\"" + certBase64 + "\", \"" + CONST.StringSerialCert + "\":\"" + certSerial + "\", \"MSG_SMARTCA\":\"" + msgSmartCA + "\"}", MessageState.KEY_VALID);
            }
            catch (Exception ex)
            {
                Release();
                throw new Exception(ex.Message);
            }
        }

        //Ký Hash của file PDF
        private void SignHash_PdfWithArray(JArray arrayInput)
        {
            // GetPrivateKey runs outside the try block, so a lookup failure leaves this method and
            // also OpenStandardStreamIn, instead of becoming a reply.
            GetPrivateKey(certBase64);

            JArray resultArraList = new JArray();
            try
            {
                foreach (JToken item in arrayInput.Children())
                {
                    var itemString = (string)item;
                    byte[] signature;
                    // A fresh RSA handle is taken from the certificate for each hash and disposed
                    // right after that single signature.
                    using (RSA rsa = certificate.GetRSAPrivateKey())
                    {
                        if (_hashAlgorithmName == CONST.HASH_ALGORITHM_SHA1)
                        {
                            // Each element is already a digest, so it is decoded from base64 and
                            // signed directly without hashing again; the hash name only tells
                            // SignHash which algorithm produced it.
                            signature = rsa.SignHash(Convert.FromBase64String(itemString), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                        }
                        else
                        {
                            signature = rsa.SignHash(Convert.FromBase64String(itemString), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        }
                    }
                    string signatureString = Convert.ToBase64String(signature);
                    resultArraList.Add(signatureString);
                }

                // Signatures are returned in input order, with double quotes removed from the list
                // text as in the other replies.
                OpenStandardMessageStreamOut("{\"returnSignValueList\":" + resultArraList.ToString().Replace(@"""", string.Empty) + ",\"certbase64\":\"" + certBase64 + "\", \"" + CONST.StringSerialCert + "\":\"" + certSerial + "\"}", MessageState.KEY_VALID);
            }
            catch (Exception exc)
            {

                // Any failure in the loop, such as invalid base64 or a missing certificate, is
                // logged and reported with the same invalid-data message.
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                OpenErrorStandardStreamOut("Lỗi: Cấu trúc dữ liệu không hợp lệ", MessageState.KEY_INVALID);
            }
        }

        //Ký Hash của file Json
        private void SignHash_ContractWithArray(JArray arrayInput)
        {
            // Decrypts each element into a HashObject, signs its HashValue into HashSignValue, and
            // returns the whole list serialized and encrypted again as one entry. As in the PDF
            // path, a key lookup failure escapes before the try block.
            GetPrivateKey(certBase64);

            JArray resultArraList = new JArray();
            try
            {
                List<HashObject> listHashObject = new List<HashObject>();
                foreach (JToken item in arrayInput.Children())
                {
                    var itemString = (string)item;
                    // Decryption and re-encryption both use CONST.PrivateKey, so the caller must
                    // encrypt with that same key and decrypt the reply with it.
                    var decrypt = EncryptionHelper.Decrypt(itemString, CONST.PrivateKey);
                    var hashObject = JsonConvert.DeserializeObject<HashObject>(decrypt);
                    using (RSA rsa = certificate.GetRSAPrivateKey())
                    {
                        if (_hashAlgorithmName == CONST.HASH_ALGORITHM_SHA1)
                        {
                            hashObject.HashSignValue = Convert.ToBase64String(rsa.SignHash(Convert.FromBase64String(hashObject.HashValue), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                        }
                        else
                        {
                            hashObject.HashSignValue = Convert.ToBase64String(rsa.SignHash(Convert.FromBase64String(hashObject.HashValue), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                        }
                    }
                    listHashObject.Add(hashObject);
                }
                // The list has one element however many hashes came in: for example, three input
                // objects produce a single encrypted string that holds all three signed objects.
                resultArraList.Add(EncryptionHelper.Encrypt(JsonConvert.SerializeObject(listHashObject), CONST.PrivateKey));
                OpenStandardMessageStreamOut("{\"returnSignValueList\":" + resultArraList.ToString().Replace(@"""", string.Empty) + ",\"certbase64\":\"" + certBase64 + "\", \"" + CONST.StringSerialCert + "\":\"" + certSerial + "\"}", MessageState.KEY_VALID);
            }
            catch (Exception exc)
            {

                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                OpenErrorStandardStreamOut("Lỗi: Cấu trúc dữ liệu không hợp lệ", MessageState.KEY_INVALID);
            }
        }

        /// <summary>
        /// Processes a batch of typed items, each written as Type`base64 JSON. Xml, Pdf and Office
        /// items are fetched over POST, signed, and collected as dossier entries, while Node
        /// supplies the organization data. Once the loop ends, the entries are wrapped by
        /// GetHoSoIVAN into a dossier that is signed, saved and submitted through the service
        /// client. The reply returns the first element of the submission result.
        /// </summary>
        private void SignXML_PdfWithJArray(JArray hashValue)
        {
            try
            {
                GetPrivateKey(certBase64);

                JArray resultSignList = new JArray();

                string signatuNode = string.Empty;
                string msgSmartCA = "";

                //tạo để hồ sơ
                DateTime timeExcute = DateTime.Now;
                // One time stamp is shared by all files in the batch, so every entry name and the
                // dossier file name use the same value; PDF and Office files add a GUID to stay
                // distinct.
                string timeAsString = timeExcute.ToString("yyyyMMdd_HHmmssfff");
                string savePath = Application.StartupPath + @"\HoSoGiaoDich\NhomChuKy\" + timeExcute.ToString("ddMMyyyy") + "\\";
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                string fileName = savePath + string.Format(@"\{0}{1}.xml", "HoSo_", timeAsString);

                List<BaoHiemDienTuThongTinHoSoFileToKhai> itemBaoHiemDienTus = new List<BaoHiemDienTuThongTinHoSoFileToKhai>();
                ThongTinToChuc ttToChuc = new ThongTinToChuc();
                // Filled by the service call through its ref parameter; it stays null until that
                // call returns a value.
                object[] result = null;

                //tạo chữ ký số
                string xmlSigned = string.Empty;
                string dataTag = null;

                X509Certificate xCert = IvanSign.GetX509Cert(certBase64);
                X509Certificate[] certificateChain = new X509Certificate[] { xCert };

                byte[] signedHash = null;
                byte[] signatureValue = null;

                //hỗ trợ ký pdf        
                string filePath = "";                

                foreach (JToken s in hashValue.Children())
                {
                    var strJtoken = (string)s;
                    string[] strSplit = strJtoken.Split('`');
                    // Types other than Xml, Pdf, Office and Node match no case and are skipped. A
                    // Node item can come anywhere in the batch, because ttToChuc is only read
                    // after the loop.
                    switch (strSplit[0])
                    {
                        //Ký XML
                        case "Xml":

                            XmlToKhai xmlKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(strSplit[1])));

                            // The XML item holds only where to fetch the document; the API
                            // response is expected to be the document as base64, which is decoded
                            // below.
                            var dataApi = RestSharpAPI.CallAPIUsingRestSharp(xmlKhai.BaseUrl, xmlKhai.Resource, xmlKhai.Token, xmlKhai.DuongDan, Method.POST);

                            // An empty response aborts the whole batch with a connection error
                            // reply, and files already written are left in place.
                            if (!string.IsNullOrEmpty(dataApi))
                            {
                                XmlDocument XmlDocumentInput = new XmlDocument { PreserveWhitespace = false };

                                string xmlData = Encoding.UTF8.GetString(Convert.FromBase64String(dataApi));

                                XmlDocumentInput.LoadXml(xmlData);
                                XmlDocumentInput.PreserveWhitespace = true;


                                string signatureNodeXml = string.Empty;
                                byte[] signatureXml = null;
                                // signatureValue is cleared for each item, so a value left by an
                                // earlier item cannot pass the null check below.
                                signatureValue = null;

                                try
                                {

                                    // This path passes _hashAlgorithmName, which GetPrivateKey
                                    // derived from the store certificate, rather than calling
                                    // GetAlgorithm on certBase64 as the other XML paths do.
                                    signedHash = IvanSign.CreateDigest(
                                    XmlDocumentInput,
                                    ref xmlSigned,
                                    certificateChain,
                                    _hashAlgorithmName,
                                    DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
                                    dataTag,
                                    xmlKhai.NodeSign);
                                    if (signedHash != null)
                                    {
                                        using (RSA rsa = certificate.GetRSAPrivateKey())
                                        {
                                            if (_hashAlgorithmName == CONST.HASH_ALGORITHM_SHA1)
                                            {
                                                signatureXml = rsa.SignHash(signedHash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                                            }
                                            else
                                            {
                                                signatureXml = rsa.SignHash(signedHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                                            }
                                        }
                                    }

                                }
                                catch (Exception)
                                {
                                    try
                                    {

                                        XmlDocumentInput = new XmlDocument { PreserveWhitespace = false };
                                        XmlDocumentInput.LoadXml(xmlData);
                                        XmlDocumentInput.PreserveWhitespace = true;
                                        // In the fallback, the item's MaToKhai is passed as the
                                        // last argument. A non-empty return overwrites the message
                                        // variable shared by the whole batch.
                                        msgSmartCA = IvanSign.Sign_Enveloped_BH(XmlDocumentInput, ref signatureNodeXml, certificate, xmlKhai.NodeSign, "", "", xmlKhai.MaToKhai);
                                        if (string.IsNullOrEmpty(msgSmartCA))
                                            signatureValue = Encoding.UTF8.GetBytes(signatureNodeXml);
                                    }
                                    catch (Exception exc)
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                                    }
                                }

                                if (signatureXml != null)
                                {
                                    signatureValue = IvanSign.insertSignature(xmlSigned, Convert.ToBase64String(signatureXml));
                                }

                                if (signatureValue == null)
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                    OpenErrorStandardStreamOut("Không thể tạo chữ ký số! Vui lòng kiểm tra lại", MessageState.KEY_INVALID);
                                    return;
                                }

                                // Each dossier entry stores the signed bytes as base64, and
                                // DoDaiFile holds their length in bytes as text. For example, a
                                // 1500-byte signed file gives DoDaiFile "1500".
                                string returnXmlDataBase64Encode = Convert.ToBase64String(signatureValue);

                                //Add to list
                                var itemBaoHiemDienTu = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                //Add noi dung ngoai bang
                                itemBaoHiemDienTu.LoaiFile = xmlKhai.LoaiFile;
                                itemBaoHiemDienTu.MaToKhai = xmlKhai.MaToKhai;
                                itemBaoHiemDienTu.MoTaToKhai = xmlKhai.TenToKhai;
                                // XML entries are named from the batch time stamp and MaToKhai,
                                // for example <stamp>_TK01.xml, so two XML items with the same
                                // MaToKhai get the same name.
                                itemBaoHiemDienTu.TenFile = string.Format(@"{0}_{1}.xml", timeAsString, xmlKhai.MaToKhai);
                                itemBaoHiemDienTu.DoDaiFile = signatureValue.Length.ToString();
                                itemBaoHiemDienTu.NoiDungFile = returnXmlDataBase64Encode;

                                itemBaoHiemDienTus.Add(itemBaoHiemDienTu);


                            }
                            else
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Callback API không thành công", "", "Quoc Bao Add code Start", "");
                                OpenErrorStandardStreamOut("Lỗi kết nối! Hồ sơ lỗi", MessageState.KEY_INVALID);
                                return;
                            }

                            break;

                        case "Pdf":

                            try
                            {
                                //call api
                                filePath = savePath + string.Format(@"{0}{1}{2}.pdf", "ChungTu_", timeAsString, Guid.NewGuid().ToString());

                                ChungTuDinhKem pdfCTKemData = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(strSplit[1])));

                                var dataApi_Pdf = RestSharpAPI.CallAPIUsingRestSharp(pdfCTKemData.BaseUrl, pdfCTKemData.Resource, pdfCTKemData.Token, pdfCTKemData.DuongDan, Method.POST);

                                if (!string.IsNullOrEmpty(dataApi_Pdf))
                                {
                                    // The downloaded bytes are written to disk because
                                    // PdfSigner.SignDefaultLocation works on a file path; the
                                    // signed result is read back from the same path below.
                                    File.WriteAllBytes(filePath, Convert.FromBase64String(dataApi_Pdf));
                                    if (File.Exists(filePath))
                                    {
                                        PdfSigner.SignDefaultLocation(filePath, certificate, pdfCTKemData.MaSoThue, pdfCTKemData.TenCongTy);

                                        // If the file is gone after signing, the whole batch stops
                                        // with an error reply.
                                        if (File.Exists(filePath))
                                        {
                                            var signatureValue_pdf = File.ReadAllBytes(filePath);
                                            string returnPdfDataBase64Encode = Convert.ToBase64String(signatureValue_pdf);

                                            var itemBaoHiemDienTu_pdf = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                            //Add noi dung ngoai bang
                                            itemBaoHiemDienTu_pdf.LoaiFile = pdfCTKemData.LoaiFile;
                                            itemBaoHiemDienTu_pdf.MaToKhai = pdfCTKemData.MaToKhai;
                                            itemBaoHiemDienTu_pdf.MoTaToKhai = pdfCTKemData.TenToKhai;
                                            itemBaoHiemDienTu_pdf.TenFile = Path.GetFileName(filePath);
                                            itemBaoHiemDienTu_pdf.DoDaiFile = signatureValue_pdf.Length.ToString();
                                            itemBaoHiemDienTu_pdf.NoiDungFile = returnPdfDataBase64Encode;

                                            itemBaoHiemDienTus.Add(itemBaoHiemDienTu_pdf);
                                        }
                                        else
                                        {
                                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số xml pdf! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                            OpenErrorStandardStreamOut("Lỗi: Biên bản đầu ký ký điện tử không thành công", MessageState.KEY_INVALID);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số xml pdf 2! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                        OpenErrorStandardStreamOut("Lỗi: Hệ thống lỗi khi ký, vui lòng thử lại", MessageState.KEY_INVALID);
                                        return;
                                    }
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số xml pdf 3! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                    OpenErrorStandardStreamOut("Lỗi: Hệ thống lỗi khi ký, vui lòng thử lại", MessageState.KEY_INVALID);
                                    return;
                                }

                            }
                            catch (Exception exc)
                            {
                                // Any exception in this PDF item, such as bad JSON, bad base64 or
                                // an I/O error, stops the batch with the same signing-failure
                                // reply.
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                                OpenErrorStandardStreamOut("Lỗi: Biên bản đầu ký ký điện tử không thành công", MessageState.KEY_INVALID);
                                return;
                            }

                            break;

                        case "Office":
                            ChungTuDinhKem officeCTKemData = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(strSplit[1])));
                            // The file extension comes from LoaiFile, so LoaiFile "docx" produces
                            // ChungTu_<stamp><guid>.docx.
                            filePath = savePath + string.Format(@"{0}{1}{2}.{3}", "ChungTu_", timeAsString, Guid.NewGuid().ToString(), officeCTKemData.LoaiFile);

                            var dataApi_Office = RestSharpAPI.CallAPIUsingRestSharp(officeCTKemData.BaseUrl, officeCTKemData.Resource, officeCTKemData.Token, officeCTKemData.DuongDan, Method.POST);
                            if (!string.IsNullOrEmpty(dataApi_Office))
                            {
                                File.WriteAllBytes(filePath, Convert.FromBase64String(dataApi_Office));
                                // OfficeSinger reports success as a bool, and the signed result is
                                // read back from the same path.
                                bool rs_Office = OfficeSinger.SignOfficeDocument(filePath, certificate, DateTime.Now);
                                if (rs_Office)
                                {
                                    // If the signer reports success but the file is missing, the
                                    // item is skipped without an error reply and the batch goes
                                    // on.
                                    if (File.Exists(filePath))
                                    {
                                        var signatureValue_Doc = File.ReadAllBytes(filePath);
                                        string returnOfficeDataBase64Encode = Convert.ToBase64String(signatureValue_Doc);

                                        var itemBaoHiemDienTu_Doc = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                        //Add noi dung ngoai bang
                                        itemBaoHiemDienTu_Doc.LoaiFile = officeCTKemData.LoaiFile;
                                        itemBaoHiemDienTu_Doc.MaToKhai = officeCTKemData.MaToKhai;
                                        itemBaoHiemDienTu_Doc.MoTaToKhai = officeCTKemData.TenToKhai;
                                        itemBaoHiemDienTu_Doc.TenFile = Path.GetFileName(filePath);
                                        itemBaoHiemDienTu_Doc.DoDaiFile = signatureValue_Doc.Length.ToString();
                                        itemBaoHiemDienTu_Doc.NoiDungFile = returnOfficeDataBase64Encode;

                                        itemBaoHiemDienTus.Add(itemBaoHiemDienTu_Doc);
                                    }

                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số Office! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                    OpenErrorStandardStreamOut("Lỗi: Giấy chứng nhận bảo hiểm ký điện tử không thành công", MessageState.KEY_INVALID);
                                    return;
                                }
                            }
                            else
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số Office 2! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                OpenErrorStandardStreamOut("Lỗi kết nối! Hồ sơ lỗi", MessageState.KEY_INVALID);
                                return;
                            }

                            break;

                        case "Node":
                            // Only the last Node item is kept; its fields supply the signing node,
                            // credentials and message used after the loop.
                            ttToChuc = JsonConvert.DeserializeObject<ThongTinToChuc>(Encoding.UTF8.GetString(Convert.FromBase64String(strSplit[1])));
                            break;

                    }
                }

                // With no file entries collected, for example a batch of only Node items, nothing
                // is signed or submitted and the reply carries an empty list.
                if (itemBaoHiemDienTus.Count > 0)
                {
                    //Tạo Hồ sơ
                    byte[] contentOfDossier = IvanSign.GetHoSoIVAN(itemBaoHiemDienTus, ttToChuc);

                    XmlDocument XmlDocumentInput_2 = new XmlDocument { PreserveWhitespace = false };

                    // The dossier bytes are read as UTF-8 XML and loaded with the same whitespace
                    // handling as the per-item documents.
                    XmlDocumentInput_2.LoadXml(Encoding.UTF8.GetString(contentOfDossier));
                    XmlDocumentInput_2.PreserveWhitespace = true;

                    // These shared variables are reset so that values from the last item cannot be
                    // reused for the dossier signature.
                    signedHash = null;
                    signatureValue = null;
                    xmlSigned = string.Empty;
                    byte[] signature = null;

                    try
                    {
                        // The dossier is signed at ttToChuc.node_ky; if no Node item was sent,
                        // ttToChuc is the default object created before the loop.
                        signedHash = IvanSign.CreateDigest(
                        XmlDocumentInput_2,
                        ref xmlSigned,
                        certificateChain,
                        _hashAlgorithmName,
                        DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
                        dataTag,
                        ttToChuc.node_ky);

                        if (signedHash != null)
                        {
                            using (RSA rsa = certificate.GetRSAPrivateKey())
                            {
                                if (_hashAlgorithmName == CONST.HASH_ALGORITHM_SHA1)
                                {
                                    signature = rsa.SignHash(signedHash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                                }
                                else
                                {
                                    signature = rsa.SignHash(signedHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        try
                        {
                            XmlDocumentInput_2 = new XmlDocument { PreserveWhitespace = false };

                            XmlDocumentInput_2.LoadXml(Encoding.UTF8.GetString(contentOfDossier));
                            XmlDocumentInput_2.PreserveWhitespace = true;

                            // The dossier fallback uses node_start as its last argument and writes
                            // its output into signatuNode, which no item in the loop uses.
                            msgSmartCA = IvanSign.Sign_Enveloped_BH(XmlDocumentInput_2, ref signatuNode, certificate, ttToChuc.node_ky, "", "", ttToChuc.node_start);
                            if (string.IsNullOrEmpty(msgSmartCA))
                                signatureValue = Encoding.UTF8.GetBytes(signatuNode);
                        }
                        catch (Exception exc)
                        {
                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                        }
                    }

                    if (signature != null)
                    {
                        signatureValue = IvanSign.insertSignature(xmlSigned, Convert.ToBase64String(signature));
                    }

                    if (signatureValue == null)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                        OpenErrorStandardStreamOut("Không thể tạo chữ ký số! Vui lòng kiểm tra lại", MessageState.KEY_INVALID);
                        return;
                    }

                    //dosser.xml
                    File.WriteAllBytes(fileName, signatureValue);

                    //Send Message
                    var strMessage = IvanSign.TaoGiaoDichToKhai(ttToChuc);
                    //Gui di
                    try
                    {
                        // Credentials come from the Node item. The dossier is compressed before
                        // sending, and the result array comes back through the ref parameter.
                        client.Process("APP_ID_PLACEHOLDER", ttToChuc.username, ttToChuc.password, "ELK", "BHXH", strMessage, CompressFile.Compressbyte(signatureValue), ref result);
                    }
                    catch (Exception exc)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                        OpenErrorStandardStreamOut("Lỗi: Gửi hồ sơ qua internet thất bại ", MessageState.KEY_INVALID);
                        return;
                    }

                    if (result != null) //Message sau khi gửi
                    {
                        // Only the first element of the result, as text, is returned to the
                        // caller; an empty array would throw here and go to the outer catch.
                        resultSignList.Add(result[0].ToString());

                    }
                    else
                    {
                        resultSignList.Add("Lỗi: Gửi hồ sơ qua internet thất bại ");
                        OpenErrorStandardStreamOut("Lỗi: Gửi hồ sơ qua internet thất bại ", MessageState.KEY_INVALID);
                        return;
                    }
                }


                OpenStandardMessageStreamOut("{\"returnSignValueList\":" + resultSignList.ToString().Replace(@"""", string.Empty) + ",\"certbase64\":\"" + certBase64 + "\", \"" + CONST.StringSerialCert + "\":\"" + certSerial + "\", \"MSG_SMARTCA\":\"" + msgSmartCA + "\"}", MessageState.KEY_VALID);
            }
            catch (Exception exc)
            {
                // Errors are logged and then rethrown; the xmlpdf branch in OpenStandardStreamIn
                // has no handler, so they reach its caller.
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                throw exc;
            }
        }

        /// <summary>
        /// Builds a registration dossier: Xml items carry their compressed document inline in
        /// DataFile, and Pdf items are fetched and signed. The dossier made by GetHoSoDKLD is
        /// signed, saved and submitted with empty credentials. There is no fallback signing here,
        /// so any XML signing error ends the batch.
        /// </summary>
        private void SignFirstRegistrationArray(JArray hashValue)
        {
            try
            {
                GetPrivateKey(certBase64);


                #region CreateSignature
                JArray resultSignList = new JArray();

                //tạo để hồ sơ
                DateTime timeExcute = DateTime.Now;
                string timeAsString = timeExcute.ToString("yyyyMMdd_HHmmssfff");
                string savePath = Application.StartupPath + @"\HoSoGiaoDich\NhomChuKy\" + timeExcute.ToString("ddMMyyyy") + "\\";
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                string fileName = savePath + string.Format(@"\{0}{1}.xml", "HoSo_", timeAsString);

                List<BaoHiemDienTuThongTinHoSoFileToKhai> itemBaoHiemDienTus = new List<BaoHiemDienTuThongTinHoSoFileToKhai>();
                NoiDungDKLD noidungDKLD = new NoiDungDKLD();
                object[] result = null;

                //tạo chữ ký số
                string xmlSigned = string.Empty;
                string dataTag = null;

                X509Certificate xCert = IvanSign.GetX509Cert(certBase64);
                X509Certificate[] certificateChain = new X509Certificate[] { xCert };

                byte[] signedHash = null;
                byte[] signatureValue = null;

                string filePath = "";

                foreach (JToken s in hashValue.Children())
                {
                    var strJtoken = (string)s;
                    string[] strSplit = strJtoken.Split('`');
                    switch (strSplit[0])
                    {
                        //Ký XML
                        case "Xml":
                            try
                            {
                                XmlToKhai xmlKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(strSplit[1])));

                                XmlDocument XmlDocumentInput = new XmlDocument { PreserveWhitespace = false };

                                // Unlike the xmlpdf path, the XML is not fetched; DataFile is
                                // base64 of compressed bytes, decompressed here into UTF-8 text.
                                string xmlData = Encoding.UTF8.GetString(CompressFile.Decompressbyte(Convert.FromBase64String(xmlKhai.DataFile)));

                                XmlDocumentInput.LoadXml(xmlData);
                                XmlDocumentInput.PreserveWhitespace = true;

                                signedHash = IvanSign.CreateDigest(
                                XmlDocumentInput,
                                ref xmlSigned,
                                certificateChain,
                                GetAlgorithm(certBase64),
                                DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
                                dataTag,
                                xmlKhai.NodeSign);

                                if (signedHash != null)
                                {
                                    byte[] signature_temp = null;
                                    using (RSA rsa = certificate.GetRSAPrivateKey())
                                    {
                                        if (_hashAlgorithmName == CONST.HASH_ALGORITHM_SHA1)
                                        {
                                            signature_temp = rsa.SignHash(signedHash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                                        }
                                        else
                                        {
                                            signature_temp = rsa.SignHash(signedHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                                        }
                                    }

                                    if (signature_temp != null)
                                    {
                                        signatureValue = IvanSign.insertSignature(xmlSigned, Convert.ToBase64String(signature_temp));
                                    }

                                }

                                // Either a null digest or a missing inserted signature stops the
                                // batch; signatureValue can also carry over from an earlier item
                                // here, because it is not reset per item.
                                if (signedHash == null || signatureValue == null)
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                    OpenErrorStandardStreamOut("Không thể tạo chữ ký số! Vui lòng kiểm tra lại", MessageState.KEY_INVALID);
                                    return;
                                }

                                string returnXmlDataBase64Encode = Convert.ToBase64String(signatureValue);

                                //Add to list
                                var itemBaoHiemDienTu = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                //Add noi dung ngoai bang
                                itemBaoHiemDienTu.LoaiFile = xmlKhai.LoaiFile;
                                itemBaoHiemDienTu.MaToKhai = xmlKhai.MaToKhai;
                                itemBaoHiemDienTu.MoTaToKhai = xmlKhai.TenToKhai;
                                itemBaoHiemDienTu.TenFile = string.Format(@"{0}_{1}.xml", timeAsString, xmlKhai.MaToKhai);
                                itemBaoHiemDienTu.DoDaiFile = signatureValue.Length.ToString();
                                itemBaoHiemDienTu.NoiDungFile = returnXmlDataBase64Encode;

                                itemBaoHiemDienTus.Add(itemBaoHiemDienTu);
                            }
                            catch (Exception exc)
                            {

                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                                OpenErrorStandardStreamOut("Không thể tạo chữ ký số! Vui lòng kiểm tra lại", MessageState.KEY_INVALID);
                                return;
                            }

                            break;

                        case "Pdf":

                            try
                            {

                                // Each PDF gets a unique path from the batch time stamp plus a new
                                // GUID.
                                filePath = savePath + string.Format(@"{0}{1}{2}.pdf", "ChungTu_", timeAsString, Guid.NewGuid().ToString());

                                ChungTuDinhKem pdfCTKemData = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(strSplit[1])));

                                var dataApi_Pdf = RestSharpAPI.CallAPIUsingRestSharp(pdfCTKemData.BaseUrl, pdfCTKemData.Resource, pdfCTKemData.Token, pdfCTKemData.DuongDan, Method.POST);

                                if (!string.IsNullOrEmpty(dataApi_Pdf))
                                {
                                    File.WriteAllBytes(filePath, Convert.FromBase64String(dataApi_Pdf));

                                    if (File.Exists(filePath))
                                    {
                                        PdfSigner.SignDefaultLocation(filePath, certificate, pdfCTKemData.MaSoThue, pdfCTKemData.TenCongTy);

                                        // If the signed PDF is missing after signing, the item is
                                        // skipped with no error reply and the batch goes on.
                                        if (File.Exists(filePath))
                                        {
                                            var signatureValue_pdf = File.ReadAllBytes(filePath);
                                            string returnPdfDataBase64Encode = Convert.ToBase64String(signatureValue_pdf);

                                            var itemBaoHiemDienTu_pdf = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                            //Add noi dung ngoai bang
                                            itemBaoHiemDienTu_pdf.LoaiFile = pdfCTKemData.LoaiFile;
                                            itemBaoHiemDienTu_pdf.MaToKhai = pdfCTKemData.MaToKhai;
                                            itemBaoHiemDienTu_pdf.MoTaToKhai = pdfCTKemData.TenToKhai;
                                            itemBaoHiemDienTu_pdf.TenFile = Path.GetFileName(filePath);
                                            itemBaoHiemDienTu_pdf.DoDaiFile = signatureValue_pdf.Length.ToString();
                                            itemBaoHiemDienTu_pdf.NoiDungFile = returnPdfDataBase64Encode;

                                            itemBaoHiemDienTus.Add(itemBaoHiemDienTu_pdf);
                                        }

                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số xml pdf 3! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                                        OpenErrorStandardStreamOut("Lỗi: Hệ thống lỗi khi ký, vui lòng thử lại", MessageState.KEY_INVALID);
                                        return;
                                    }
                                }
                                else
                                {

                                    // This branch replies without logging, unlike the other
                                    // failure branches in this routine.
                                    OpenErrorStandardStreamOut("Lỗi: Hệ thống lỗi khi ký, vui lòng thử lại", MessageState.KEY_INVALID);
                                    return;
                                }

                            }
                            catch (Exception exc)
                            {
                                // Any exception in a PDF item is reported as a connection error
                                // and stops the batch.
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                                OpenErrorStandardStreamOut("Lỗi kết nối! Hồ sơ lỗi", MessageState.KEY_INVALID);
                                return;
                            }


                            break;

                        case "Node":
                            // The Node item supplies the signing node and the submission message;
                            // only the last Node item in the batch is kept.
                            noidungDKLD = JsonConvert.DeserializeObject<NoiDungDKLD>(Encoding.UTF8.GetString(Convert.FromBase64String(strSplit[1])));
                            break;
                    }

                }


                if (itemBaoHiemDienTus.Count > 0)
                {
                    //Tạo Hồ sơ
                    byte[] contentOfDossier = IvanSign.GetHoSoDKLD(itemBaoHiemDienTus, noidungDKLD);

                    XmlDocument XmlDocumentInput_2 = new XmlDocument { PreserveWhitespace = false };

                    XmlDocumentInput_2.LoadXml(Encoding.UTF8.GetString(contentOfDossier));
                    XmlDocumentInput_2.PreserveWhitespace = true;

                    signedHash = null;
                    signatureValue = null;
                    xmlSigned = string.Empty;

                    // The dossier digest uses GetAlgorithm on certBase64, while SignHash below
                    // uses _hashAlgorithmName from GetPrivateKey; both follow the same SHA-1 or
                    // SHA-256 rule.
                    signedHash = IvanSign.CreateDigest(
                    XmlDocumentInput_2,
                    ref xmlSigned,
                    certificateChain,
                    GetAlgorithm(certBase64),
                    DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"),
                    dataTag,
                    noidungDKLD.node_ky);

                    if (signedHash != null)
                    {
                        byte[] signature_temp = null;
                        using (RSA rsa = certificate.GetRSAPrivateKey())
                        {
                            if (_hashAlgorithmName == CONST.HASH_ALGORITHM_SHA1)
                            {
                                signature_temp = rsa.SignHash(signedHash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                            }
                            else
                            {
                                signature_temp = rsa.SignHash(signedHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                            }
                        }

                        if (signature_temp != null)
                        {
                            signatureValue = IvanSign.insertSignature(xmlSigned, Convert.ToBase64String(signature_temp));
                        }


                    }

                    if (signedHash == null || signatureValue == null)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Không thể tạo chữ ký số! Vui lòng kiểm tra lại", "", "Quoc Bao Add code Start", "");
                        OpenErrorStandardStreamOut("Không thể tạo chữ ký số! Vui lòng kiểm tra lại", MessageState.KEY_INVALID);
                        return;
                    }

                    //dosser.xml
                    File.WriteAllBytes(fileName, signatureValue);

                    //Send Message
                    var strMessage = noidungDKLD.noidung;

                    //Gui di
                    try
                    {
                        // Credentials are passed as empty strings; the other arguments match the
                        // xmlpdf submission, apart from the message source.
                        client.Process("APP_ID_PLACEHOLDER", "", "", "ELK", "BHXH", strMessage, CompressFile.Compressbyte(signatureValue), ref result);
                    }
                    catch (Exception exc)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                        OpenErrorStandardStreamOut("Lỗi: Gửi hồ sơ qua internet thất bại ", MessageState.KEY_INVALID);
                        return;
                    }

                    if (result != null) //Message sau khi gửi
                    {
                        resultSignList.Add(result[0].ToString());

                    }
                    else
                    {
                        resultSignList.Add("Lỗi: Gửi hồ sơ qua internet thất bại ");
                        OpenErrorStandardStreamOut("Lỗi: Gửi hồ sơ qua internet thất bại ", MessageState.KEY_INVALID);
                        return;
                    }
                }
                #endregion

                // The last reply field is always empty because this routine has no fallback path.
                OpenStandardMessageStreamOut("{\"returnSignValueList\":" + resultSignList.ToString().Replace(@"""", string.Empty) + ",\"certbase64\":\"" + certBase64 + "\", \"" + CONST.StringSerialCert + "\":\"" + certSerial + "\", \"MSG_SMARTCA\":\"\"}", MessageState.KEY_VALID);
            }
            catch (Exception exc)
            {
                // Every failure in this routine, including a failed key lookup or a bad dossier,
                // is reported with the same submission-failed message.
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exc.Message, exc.StackTrace, "Quoc Bao Add code Start", "");
                OpenErrorStandardStreamOut("Lỗi: Gửi hồ sơ qua internet thất bại ", MessageState.KEY_INVALID);
            }

        }

        /// <summary>
        /// Reads the version file from the startup folder and stores vrsTool, or an empty string
        /// when the file parses to null or has no vrsTool.
        /// </summary>
        private void GetVersionSignTool()
        {
            try
            {
                var stringVersion = File.ReadAllText(Application.StartupPath + @"\" + CONST.LocalVersionApp);
                var deserializeObject = JsonConvert.DeserializeObject<VersionApp>(stringVersion);
                if (deserializeObject != null)
                {
                    version = deserializeObject.vrsTool ?? "";
                }
                else
                {
                    version = "";
                }
            }
            catch (Exception ex)
            {
                // Errors are rethrown with only their message, so GetCertSerial can report the
                // text while the getversion command lets it escape.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Signs one base64 hash through Sign, choosing the OID from its length, and reports
        /// success or failure as a reply. Release runs after either outcome.
        /// </summary>
        private void SignXMLData(string hashValue)
        {
            try
            {
                // The length is computed first, so a hash that is not valid base64 fails before
                // the certificate store is opened.
                int lengthHash = Convert.FromBase64String(hashValue).Length;
                GetPrivateKey(certBase64);

                OpenStandardMessageStreamOut("{\"returnSignValue\":\"" + Sign(hashValue, GetOID(lengthHash)) + "\",\"certbase64\":\"" + certBase64 + "\", \"" + CONST.StringSerialCert + "\":\"" + certSerial + "\"}", MessageState.KEY_VALID);
            }
            catch (Exception exc)
            {
                if (exc.Message.Contains(ErrorMessage.Cancelled_By_User))
                    OpenErrorStandardStreamOut(ErrorMessage.Cancelled_By_User, MessageState.KEY_CANCELLED);
                else
                    OpenErrorStandardStreamOut("Lỗi: " + exc.Message, MessageState.KEY_INVALID);
            }
            Release();
        }

        /// <summary>
        /// Reads the algorithm from the certificate passed in, not from the store, using the same
        /// rule as GetPrivateKey: SHA-1 if the name contains it, otherwise SHA-256.
        /// </summary>
        private string GetAlgorithm(string base64)
        {
            string algorithm = "";
            try
            {
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(base64));
                // A certificate whose signature algorithm has no friendly name gives null here,
                // and the Contains call below then throws.
                var cert_alg = cert.SignatureAlgorithm.FriendlyName;
                if (cert_alg.Contains(CONST.HASH_ALGORITHM_SHA1))
                {
                    algorithm = CONST.HASH_ALGORITHM_SHA1;
                }
                else
                {
                    algorithm = CONST.HASH_ALGORITHM_SHA256;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return algorithm;
        }

        /// <summary>
        /// Maps a digest length to an OID for RSACryptoServiceProvider.SignHash. A length of 0
        /// means the length is unknown, and the OID is then taken from the certificate.
        /// </summary>
        private string GetOID(int lengthHash = 0)
        {
            string oid;
            // The length-0 case defaults to SHA-1 and switches to SHA-256 only when the name
            // contains the SHA-256 constant. This is the reverse of GetAlgorithm, which defaults
            // to SHA-256.
            if (lengthHash == 0)
            {
                oid = CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA1);
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64));
                var cert_alg = cert.SignatureAlgorithm.FriendlyName;
                if (cert_alg.Contains(CONST.HASH_ALGORITHM_SHA256))
                {
                    oid = CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA256);
                }
            }
            else
            {
                switch (lengthHash)
                {
                    case 20: //20 la sha-1 OID: 1.3.14.3.2.26
                        oid = CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA1);
                        break;
                    // 32 bytes maps to SHA-256 and 64 to SHA-512; other lengths such as 48 fall to
                    // the SHA-1 default.
                    case 32:
                        oid = CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA256);
                        break;
                    case 64:
                        oid = CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA512);
                        break;
                    default:
                        oid = CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA1);
                        break;
                }
            }
            return oid;
        }

        /// <summary>
        /// Tries the hash signature up to five times and stops early on success or on a cancel
        /// message. It then throws the last exception, or returns the base64 signature.
        /// </summary>
        private string Sign(string s, string oid)
        {
            string result = null;
            int count = 0;
            Exception lastException;
            do
            {
                try
                {
                    count++;
                    // The decoded hash length has to fit the OID, which is why callers derive the
                    // OID from this same decoded length.
                    result = Convert.ToBase64String(rsaCryptoService.SignHash(Convert.FromBase64String(s), oid));
                    lastException = null;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    // A cancellation leaves the loop at once and is thrown below, without further
                    // attempts.
                    if (ex.Message.Contains(ErrorMessage.Cancelled_By_User))
                    {
                        // Don't retry user action
                        break;
                    }
                }
            } while (count < 5 && result == null);

            // For example, if attempt 1 fails and attempt 2 succeeds, lastException is cleared on
            // attempt 2 and the signature is returned.
            if (lastException != null)
            {
                throw lastException;
            }

            return result;
        }

        /// <summary>
        /// Disposes the shared key provider and ignores any error from Dispose. The field keeps its
        /// reference until GetPrivateKey assigns a new one.
        /// </summary>
        private static void Release()
        {
            try
            {
                if (rsaCryptoService != null) rsaCryptoService.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
