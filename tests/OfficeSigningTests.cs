/*
 * Builds a minimal .docx with System.IO.Packaging and has it signed by ValvaRo's OfficeSinger or
 * by the OfficeSigning example program. The test then reopens the package, reaches the signature
 * through its digital-signature origin part, and verifies it with the test certificate. Signing
 * uses the store's copy of the certificate, which carries the private key, while verification uses
 * Host's public certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using ValvaRo.IVAN;
using Xunit;

public class OfficeSigningTests
{
    const string OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

    /// <summary>A small .docx: one document part that the package's officeDocument relationship reaches.</summary>
    internal static string MakeDocx()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
        using (Package package = Package.Open(path, FileMode.Create))
        {
            // The part is reached from the package root through the officeDocument relationship,
            // which is how readers and signers find the main document.
            Uri documentUri = new Uri("/word/document.xml", UriKind.Relative);
            PackagePart document = package.CreatePart(documentUri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
            byte[] content = Encoding.UTF8.GetBytes("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Xin chào</w:t></w:r></w:p></w:body></w:document>");
            using (Stream stream = document.GetStream()) stream.Write(content, 0, content.Length);
            package.CreateRelationship(documentUri, TargetMode.Internal, OfficeDocument);
        }
        return path;
    }

    /// <summary>The package's signature: it must verify and its manifest cover the document part.</summary>
    internal static XmlDocument VerifiedSignature(string path)
    {
        using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read))
        {
            // Single demands exactly one origin relationship. The origin part must also hold
            // exactly one relationship, which points to the signature part.
            PackageRelationship origin = package.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin").Single();
            PackageRelationship signature = package.GetPart(origin.TargetUri).GetRelationships().Single();
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            // The signature's target is relative to the origin part, so it is resolved against the
            // origin's URI before the part is opened.
            using (Stream stream = package.GetPart(PackUriHelper.ResolvePartUri(origin.TargetUri, signature.TargetUri)).GetStream(FileMode.Open, FileAccess.Read))
                document.Load(stream);
            Host.AssertVerifies(document);
            // The manifest must reference the document part. Its reference URI is the part name
            // with the part's content type added as a query.
            Assert.Contains(document.GetElementsByTagName("Manifest")[0].ChildNodes.Cast<XmlElement>(), r => r.GetAttribute("URI").StartsWith("/word/document.xml?ContentType="));
            return document;
        }
    }

    static X509Certificate2 StoreCertificate()
    {
        X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Host.Certificate comes from a .cer file without a key, so signing uses the store's entry
        // with the same serial. Indexing [0] throws when setup has not added it.
        X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindBySerialNumber, Host.Certificate.SerialNumber, false)[0];
        store.Close();
        return certificate;
    }

    [Fact]
    public void OfficeSingerSignsTheDocument()
    {
        string path = MakeDocx();

        Assert.True(OfficeSinger.SignOfficeDocument(path, StoreCertificate(), DateTime.Now));
        VerifiedSignature(path);
    }

    [Fact]
    public void OfficeSingerAnswersFalseForAFileItCannotOpen()
    {
        // Mono's Package.Open turns a file that is not a package into an empty one instead of
        // throwing as .NET does, so the failure here is a file in a folder that does not exist.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "a.docx");

        Assert.False(OfficeSinger.SignOfficeDocument(path, StoreCertificate(), DateTime.Now));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{5A1B2C3D-0000-4000-8000-000000000001}")]
    public void OfficeServerSigningSignsInsideTheAspNetHostOfTheExample(string signPlaceId)
    {
        string path = MakeDocx();
        string example = Path.Combine(Host.Root, "examples", "OfficeSigning", "bin", "Debug", "net48", "OfficeSigning.exe");
        // The arguments are the file, the store name, the serial and the sign place id. A null id
        // formats as an empty string, so the program then receives only three arguments.
        Process process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" My {2} {3}", example, path, Host.Certificate.SerialNumber, signPlaceId)) { UseShellExecute = false });
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        // The signature's SetupID must hold the given id, or be empty when none was passed.
        Assert.Equal(signPlaceId ?? "", VerifiedSignature(path).GetElementsByTagName("SetupID")[0].InnerText);
    }
}
