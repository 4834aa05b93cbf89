/*
 * Each test gets a fresh temporary folder holding an unsigned XML declaration, a one-part .docx
 * and a one-page PDF, served by the Python portal API script on port 8734 for the test's lifetime.
 * Messages list items as a kind, a backtick and base64 JSON, with the organisation's Node item
 * last. ValvaRo signs the files and, when the IVAN gateway program runs, sends the dossier.
 * Successful tests then reopen the newest dossier ValvaRo saved under today's folder and verify
 * the dossier and each signed file inside it. The error tests start no gateway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using ValvaRo.Utils;
using Xunit;

/// <summary>
/// Signing and sending dossiers (xmlpdf, signclient) with the portal document API and the IVAN
/// gateway stand-ins running on 127.0.0.1.
/// </summary>
public class DossierTests : IDisposable
{
    /// <summary>
    /// The empty CKy_Dvi element is the node that the Api items name by default to receive the
    /// declaration's signature.
    /// </summary>
    const string Declaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?><ToKhai xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><NoiDung><MaSoBHXH>0123456789</MaSoBHXH></NoiDung><CKy_Dvi></CKy_Dvi></ToKhai>";
    const string ApiPort = "8734";
    /// <summary>
    /// xUnit builds one instance of the class per test, so every test gets its own folder and its
    /// own API process.
    /// </summary>
    readonly string portalFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly Process portal;

    public DossierTests()
    {
        Directory.CreateDirectory(portalFolder);
        File.WriteAllText(Path.Combine(portalFolder, "tokhai.xml"), Declaration);
        File.Copy(OfficeSigningTests.MakeDocx(), Path.Combine(portalFolder, "giaychungnhan.docx"));
        using (FileStream pdf = File.Create(Path.Combine(portalFolder, "chungtu.pdf")))
        {
            iTextSharp.text.Document document = new iTextSharp.text.Document();
            PdfWriter.GetInstance(document, pdf);
            document.Open();
            document.Add(new iTextSharp.text.Paragraph("Chung tu dinh kem"));
            document.Close();
        }
        // Start blocks until the script prints its first line, so no test sends a message before
        // the API listens.
        portal = Start("python3", "\"" + Path.Combine(Host.Root, "stubs", "portal_api.py") + "\" \"" + portalFolder + "\" " + ApiPort);
    }

    public void Dispose()
    {
        portal.Kill();
    }

    static Process Start(string program, string arguments)
    {
        Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        process.StandardOutput.ReadLine(); // the stand-in says when it listens
        return process;
    }

    /// <summary>Runs a message with the IVAN gateway stand-in running.</summary>
    static string RunWithGateway(object message)
    {
        // The gateway is run under Mono from its build output. It is killed in finally, so an
        // exception from Host.Run still stops it before the next test starts another.
        Process gateway = Start("mono", "\"" + Path.Combine(Host.Root, "stubs", "IvanGateway", "bin", "Debug", "net48", "IvanGateway.exe") + "\"");
        try
        {
            return Host.Run(message).Single();
        }
        finally
        {
            gateway.Kill();
        }
    }

    /// <summary>
    /// Example: Item("Pdf", x) gives "Pdf`" followed by the base64 of x's UTF-8 JSON. The backtick
    /// separates the kind from the payload.
    /// </summary>
    static string Item(string kind, object content)
    {
        return kind + "`" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content)));
    }

    /// <summary>
    /// Builds an item that points ValvaRo at a file on the portal API. LoaiFile is the extension
    /// without its dot, so "chungtu.pdf" gives "pdf". NodeSign names the element that receives the
    /// signature; passing null leaves the item without one.
    /// </summary>
    static object Api(string file, string code, string nodeSign = "CKy_Dvi")
    {
        return new { BaseUrl = "http://127.0.0.1:" + ApiPort + "/", Resource = "api/tai-lieu", Token = "token-1", DuongDan = file, NodeSign = nodeSign, MaToKhai = code, TenToKhai = "Tờ khai " + code, LoaiFile = Path.GetExtension(file).TrimStart('.'), MaSoThue = "0101234567", TenCongTy = "Cong ty Thu Nghiem" };
    }

    static string XmlPdfMessage(string declarationFile)
    {
        // The declaration goes first as TK1-TS, then the PDF as CT01 and the .docx as CT02. The
        // reply checked in SignsAndSendsADossier lists the files in this order.
        return XmlPdfMessage(Item("Xml", Api(declarationFile, "TK1-TS")), Item("Pdf", Api("chungtu.pdf", "CT01")), Item("Office", Api("giaychungnhan.docx", "CT02")));
    }

    /// <summary>The xmlpdf message with these items and the organisation's Node item.</summary>
    static string XmlPdfMessage(params string[] items)
    {
        object node = new { key = "K1", username = "dv01", password = "pw", ten_to_chuc = "Công ty Thử Nghiệm", ma_don_vi = "TA0001", tax_code = "0101234567", ma_thu_tuc = "600", ten_thu_tuc = "Đăng ký tham gia", so_luong_file = "3", node_ky = "CKy_Dvi", node_start = "Hoso" };
        // The message is serialized here, and Host.Run sends strings unchanged, so ValvaRo reads
        // exactly this JSON.
        return JsonConvert.SerializeObject(Host.Message("xmlpdf", items.Concat(new[] { Item("Node", node) })));
    }

    /// <summary>The newest saved dossier, checked, with its files by extension.</summary>
    static Dictionary<string, byte[]> SavedDossierFiles(string root)
    {
        // The folder is named by the current date as ddMMyyyy, so it must be the same day on which
        // ValvaRo saved the dossier.
        string folder = Path.Combine(Host.Folder, "HoSoGiaoDich", "NhomChuKy", DateTime.Now.ToString("ddMMyyyy"));
        XmlDocument dossier = new XmlDocument { PreserveWhitespace = true };
        // Earlier tests leave their dossiers in the same folder, so the HoSo_*.xml file with the
        // latest write time is taken.
        dossier.Load(new DirectoryInfo(folder).GetFiles("HoSo_*.xml").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        Assert.Equal(root, dossier.DocumentElement.Name);
        // After the dossier's last signature is checked, each FileToKhai maps its file name's
        // extension to its decoded content. Two files sharing an extension would make ToDictionary
        // throw.
        Host.AssertVerifies(dossier);
        return dossier.GetElementsByTagName("FileToKhai").Cast<XmlElement>().ToDictionary(
            f => Path.GetExtension(f["TenFile"].InnerText), f => Convert.FromBase64String(f["NoiDungFile"].InnerText));
    }

    static void AssertSignedDeclaration(byte[] declaration)
    {
        // Whitespace is kept because reformatting would change the signed bytes and fail the
        // check.
        XmlDocument document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(Encoding.UTF8.GetString(declaration));
        Host.AssertVerifies(document);
    }

    static void AssertSignedPdf(byte[] pdf)
    {
        AcroFields fields = new PdfReader(pdf).AcroFields;
        // Single requires exactly one signature field. Verify then checks the signed bytes of the
        // PDF against that signature.
        Assert.True(fields.VerifySignature(fields.GetSignatureNames().Single()).Verify());
    }

    [Fact]
    public void SignsAndSendsADossier()
    {
        string reply = RunWithGateway(XmlPdfMessage("tokhai.xml"));

        Assert.Contains("\"result\": 1", reply);
        Assert.Matches("Đã tiếp nhận hồ sơ Hoso: mã chức năng BHXH, thủ tục 600, tệp [^,]*_TK1-TS.xml, ChungTu_[^,]*.pdf, ChungTu_[^,]*\\.docx", reply);
        Dictionary<string, byte[]> files = SavedDossierFiles("Hoso");
        AssertSignedDeclaration(files[".xml"]);
        AssertSignedPdf(files[".pdf"]);
        // The .docx is written to a file because the package check opens it by path.
        string office = Path.GetTempFileName();
        File.WriteAllBytes(office, files[".docx"]);
        OfficeSigningTests.VerifiedSignature(office);
    }

    [Fact]
    public void SignsAndSendsAFirstRegistration()
    {
        // Here the declaration travels inline as base64 of its compressed bytes instead of through
        // the API. Only the PDF is fetched from the portal.
        object xml = new { DataFile = Convert.ToBase64String(CompressFile.Compressbyte(Encoding.UTF8.GetBytes(Declaration))), NodeSign = "CKy_Dvi", MaToKhai = "TK1-TS", TenToKhai = "Tờ khai đăng ký", LoaiFile = "xml" };
        object node = new { TenCoQuan = "BHXH Hà Nội", MaCoQuan = "00101", TenDoiTuong = "Công ty Thử Nghiệm", MaSoThue = "0101234567", MaSoBHXH = "TA0001", NgayDangKy = "14/12/2026", node_ky = "CKy_Dvi", noidung = "DKLD|TA0001" };
        string reply = RunWithGateway(Host.Message("signclient", new[] { Item("Xml", xml), Item("Pdf", Api("chungtu.pdf", "CT01")), Item("Node", node) }));

        Assert.Contains("\"result\": 1", reply);
        Assert.Matches("Đã tiếp nhận hồ sơ HosoDKLD: mã chức năng BHXH, tệp [^,]*_TK1-TS.xml, ChungTu_[^,]*.pdf", reply);
        Dictionary<string, byte[]> files = SavedDossierFiles("HosoDKLD");
        AssertSignedDeclaration(files[".xml"]);
        AssertSignedPdf(files[".pdf"]);
    }

    [Fact]
    public void AnswersAnErrorForAFileTheApiDoesNotHave()
    {
        // The portal folder has no khong-co.xml, so fetching the declaration fails. No gateway is
        // needed.
        string reply = Host.Run(XmlPdfMessage("khong-co.xml")).Single();

        Assert.Contains("\"result\": 0", reply);
        Assert.Contains("Lỗi kết nối! Hồ sơ lỗi", reply);
    }

    [Fact]
    public void AnswersAnErrorForADeclarationItCannotSign()
    {
        // The second declaration names no node for its signature, so it cannot be signed.
        string reply = Host.Run(XmlPdfMessage(Item("Xml", Api("tokhai.xml", "TK1-TS")), Item("Xml", Api("tokhai.xml", "TK2", null)))).Single();

        Assert.Contains("\"result\": 0", reply);
        Assert.Contains("Không thể tạo chữ ký số!", reply);
    }

    [Fact]
    public void AnswersAnErrorWhenTheGatewayDoesNotAnswer()
    {
        // This is the same valid dossier as in the first test, but no gateway process runs, so
        // only the sending step can fail.
        string reply = Host.Run(XmlPdfMessage("tokhai.xml")).Single();

        Assert.Contains("\"result\": 0", reply);
        Assert.Contains("Lỗi: Gửi hồ sơ qua internet thất bại", reply);
    }
}
