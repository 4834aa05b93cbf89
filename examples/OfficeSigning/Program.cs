// Example for Core.SignServer's OfficeServerSigning.SignFile, which runs inside an ASP.NET
// application: it creates the application host over its own folder (XMLTemplates/ there, its
// assemblies in bin/) and signs the file inside it.
// Usage: OfficeSigning.exe <file.docx> <store> <certificate serial> [signPlaceId]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web.Hosting;
using Core.SignServer.LibOffice;

namespace OfficeSigning
{
    public class Program : MarshalByRefObject
    {
        static int Main(string[] args)
        {
            Program host = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", AppDomain.CurrentDomain.BaseDirectory);
            bool signed = host.Sign(Path.GetFullPath(args[0]), args[1], args[2], args.Length > 3 ? args[3] : null);
            Console.WriteLine(signed ? "Đã ký " + args[0] : "Không ký được " + args[0]);
            return signed ? 0 : 1;
        }

        public bool Sign(string filePath, string storeName, string serial, string signPlaceId)
        {
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false)[0];
            store.Close();
            return OfficeServerSigning.SignFile(filePath, certificate, signPlaceId);
        }
    }
}
