using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml;
using ValvaRo.Utils;
using System.Runtime.CompilerServices;

namespace ValvaRo.IVAN
{
    class SignXmlSynchronous
    {
        /// <summary>
        /// Hàm thay toán nội dung xml
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tagName"></param>
        /// <param name="target"></param>
        /// <param name="replacement"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XmlDocument replace(XmlDocument doc, String tagName, String target, String replacement)
        {
            try { 
                if (doc == null || tagName == null || tagName.Length == 0 || replacement == null) return null;
                XmlNodeList nodeList = doc.GetElementsByTagName(tagName);
                if (nodeList != null)
                {
                    if(nodeList.Count != 0)
                    //lay mot nodeList con tuong ung la ben tren.
                    for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            string data = node.InnerText;
                            data = data.Replace(target, replacement);
                            node.InnerText = data;
                        }
                }
                return doc;
            }
            catch (Exception e)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, e.Message, e.StackTrace, "SignXmlSynchronous.replace", "");
            }
            return null;
        }

        /// <summary>
        /// Hàm replace tagName id trong doc voi id truyen vao
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tagName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XmlDocument addId(XmlDocument doc, String tagName, String id)
        {
            try
            {
                if (doc == null || tagName == null || tagName.Length == 0 || id == null) return null;
                XmlNodeList nodeList = doc.GetElementsByTagName(tagName);
                if (nodeList != null)
                {
                    if (nodeList.Count != 0)
                        //lay mot nodeList con tuong ung la ben tren.
                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            ((XmlElement)node).SetAttribute("Id", id);
                        }
                }
                return doc;
            }
            catch (Exception e)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, e.Message, e.StackTrace, "SignXmlSynchronous.addId", "");
            }
            return null;
        }

        /// <summary>
        /// Hàm replace tagName xmlns trong doc voi id truyen vao
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tagName"></param>
        /// <param name="xmlns"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XmlDocument addXmlns(XmlDocument doc, String tagName, String xmlns)
        {
            try
            {
                if (doc == null || tagName == null || tagName.Length == 0 || xmlns == null) return null;
                XmlNodeList nodeList = doc.GetElementsByTagName(tagName);
                if (nodeList != null)
                {
                    if(nodeList.Count != 0)
                    //lay mot nodeList con tuong ung la ben tren.
                    for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                        ((XmlElement)node).SetAttribute(CONST.XM_XMLNS, xmlns);
                        }
                }
                return doc;
            }
            catch (Exception e)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, e.Message, e.StackTrace, "SignXmlSynchronous.addXmlns", "");
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Verify(Stream input, String serial = null)
        {
            bool result = false;

            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(input);

            // Find signature node
            XmlNodeList nodeList = doc.GetElementsByTagName("Signature");

            // Load signature node; every signature must be valid
            if (nodeList.Count > 0)
            {
                result = true;
                foreach (XmlElement sigNode in nodeList)
                {
                    // Create a new SignedXml object and pass it
                    SignedXml signedXml = new SignedXml(doc);
                    signedXml.LoadXml(sigNode);

                    if (!CheckSignature(signedXml, serial))
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CheckSignature(SignedXml signedXml, String serial)
        {
            // Only a certificate carried in KeyInfo that chains to a trusted root is accepted;
            // without a serial the first one is taken, a bare key value never is.
            string expected = string.IsNullOrEmpty(serial) ? null : serial.Replace(" ", "");
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
                if (x509Data == null || x509Data.Certificates == null) continue;
                foreach (object item in x509Data.Certificates)
                {
                    X509Certificate2 cert = item as X509Certificate2;
                    if (cert != null && (expected == null || string.Equals(cert.SerialNumber, expected, StringComparison.OrdinalIgnoreCase)))
                    {
                        return signedXml.CheckSignature(cert, false);
                    }
                }
            }
            return false;
        }
    }
}
