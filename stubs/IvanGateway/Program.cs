// Stand-in for the IVAN gateway, the WCF service that ValvaRo's ServicesClient sends dossiers to.
// It hosts ValvaRo's own service contract with ServiceHost over BasicHttpBinding on 127.0.0.1.
// Process unzips the attachment, loads the dossier, checks its XML signature and answers from
// what it received: a receipt naming the function code, the procedure code and the files, or
// why it refused the dossier.
// Usage: IvanGateway.exe [port]   (8733 by default, as in ValvaRo.exe.config); runs until stopped.
using System;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.Text;
using System.Xml;
using ValvaRo.ServiceReference;
using ValvaRo.Utils;

namespace IvanGateway
{
    public class Gateway : IServices
    {
        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8733";
            using (ServiceHost host = new ServiceHost(typeof(Gateway)))
            {
                host.AddServiceEndpoint(typeof(IServices), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "http://127.0.0.1:" + port + "/Services.svc");
                host.Open();
                Console.WriteLine("IVAN gateway stand-in listening on http://127.0.0.1:" + port + "/Services.svc");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public ProcessResponse Process(ProcessRequest request)
        {
            string answer = Receipt(request);
            Console.WriteLine(answer);
            return new ProcessResponse(answer, new object[] { answer });
        }

        static string Receipt(ProcessRequest request)
        {
            XmlDocument dossier = new XmlDocument { PreserveWhitespace = true };
            try
            {
                dossier.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(request.fileAttachment)));
            }
            catch (Exception ex)
            {
                return "Từ chối: không đọc được hồ sơ (" + ex.Message + ")";
            }
            XmlNodeList signatures = dossier.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0)
                return "Từ chối: hồ sơ chưa được ký";
            SignedXml signedXml = new SignedXml(dossier);
            signedXml.LoadXml((XmlElement)signatures[signatures.Count - 1]);
            if (!signedXml.CheckSignature())
                return "Từ chối: chữ ký số của hồ sơ không hợp lệ";

            XmlNode procedure = dossier.GetElementsByTagName("MaThuTuc").Cast<XmlNode>().FirstOrDefault();
            string files = string.Join(", ", dossier.GetElementsByTagName("TenFile").Cast<XmlNode>().Select(f => f.InnerText));
            return string.Format("Đã tiếp nhận hồ sơ {0}: mã chức năng {1}{2}, tệp {3}", dossier.DocumentElement.Name, request.functionCode, procedure == null ? "" : ", thủ tục " + procedure.InnerText, files);
        }
    }
}
