/*
 * Sends messages to ValvaRo through Host.Run and checks its signing commands with the test
 * certificate. certbase64 signs a compressed XML declaration or a single hash, certbase64hashpdf
 * signs a list of hashes, and certbase64hashcontract signs a list of encrypted hash objects.
 * Signatures are verified with the certificate's public key. Bad input, an unknown certificate, or
 * a message that lacks the extension's marker must produce result 0 and the expected error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using Core.SignServer.Common;
using Newtonsoft.Json;
using ValvaRo.Utils;
using Xunit;

public class TokenSigningTests
{
    /// <summary>
    /// The empty CKyDTu element is where the signature must land, as the item's third field names
    /// it.
    /// </summary>
    const string Declaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?><HSoThueDTu xmlns=\"http://kekhaithue.gdt.gov.vn/TKhaiThue\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><HSoKhaiThue><MST>0101234567</MST></HSoKhaiThue><CKyDTu></CKyDTu></HSoThueDTu>";

    [Fact]
    public void SignsXmlDeclarationsAndSavesTheirCopies()
    {
        // An XML item is the base64 of the compressed declaration, then the root tag, then the
        // signature node, joined by backticks.
        string item = Convert.ToBase64String(CompressFile.Compressbyte(Encoding.UTF8.GetBytes(Declaration))) + "`HSoThueDTu`CKyDTu";
        string reply = Host.Run(Host.Message("certbase64", new[] { item })).Single();

        Assert.Contains("\"result\": 1", reply);
        // The reply's single list item is the signed declaration, compressed and base64-encoded in
        // the same way as the input.
        byte[] signed = CompressFile.Decompressbyte(Convert.FromBase64String(Host.SignList(reply).Single()));
        XmlDocument document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(Encoding.UTF8.GetString(signed));
        Assert.Equal("CKyDTu", document.GetElementsByTagName("Signature")[0].ParentNode.Name);
        Host.AssertVerifies(document);
        // A copy of the signed bytes must also be saved under today's ToKhai folder. Any file
        // there with identical bytes satisfies the check.
        string folder = Path.Combine(Host.Folder, "HoSoGiaoDich", "ToKhai", DateTime.Now.ToString("ddMMyyyy"));
        Assert.Contains(Directory.GetFiles(folder), file => File.ReadAllBytes(file).SequenceEqual(signed));
    }

    [Fact]
    public void SignsOneHash()
    {
        byte[] hash = Host.Sha256("một chuỗi");
        // For a single hash, data is a plain base64 string, and the signature comes back in
        // returnSignValue rather than in a list.
        string reply = Host.Run(Host.Message("certbase64", Convert.ToBase64String(hash))).Single();

        string signature = System.Text.RegularExpressions.Regex.Match(reply, "\"returnSignValue\":\"([^\"]+)\"").Groups[1].Value;
        Assert.True(Host.Verifies(hash, signature));
    }

    [Fact]
    public void SignsPdfHashes()
    {
        byte[][] hashes = { Host.Sha256("trang 1"), Host.Sha256("trang 2") };
        string reply = Host.Run(Host.Message("certbase64hashpdf", hashes.Select(Convert.ToBase64String))).Single();

        // Signatures come back in the order the hashes were sent, so index 0 must verify against
        // the first hash.
        string[] signatures = Host.SignList(reply);
        Assert.Equal(2, signatures.Length);
        Assert.True(Host.Verifies(hashes[0], signatures[0]));
        Assert.True(Host.Verifies(hashes[1], signatures[1]));
    }

    [Fact]
    public void SignsContractHashObjects()
    {
        HashObject[] objects = { new HashObject(Convert.ToBase64String(Host.Sha256("hợp đồng 1")), "a.pdf"), new HashObject(Convert.ToBase64String(Host.Sha256("hợp đồng 2")), "b.pdf") };
        // Each hash object travels as its JSON encrypted with CONST.PrivateKey. The reply's single
        // list item decrypts to all of them, signed.
        string[] items = objects.Select(o => EncryptionHelper.Encrypt(JsonConvert.SerializeObject(o), CONST.PrivateKey)).ToArray();
        string reply = Host.Run(Host.Message("certbase64hashcontract", items)).Single();

        List<HashObject> signed = JsonConvert.DeserializeObject<List<HashObject>>(EncryptionHelper.Decrypt(Host.SignList(reply).Single(), CONST.PrivateKey));
        // File paths must come back in the order sent, and each HashSignValue must verify over its
        // own HashValue.
        Assert.Equal(new[] { "a.pdf", "b.pdf" }, signed.Select(o => o.FilePath));
        Assert.All(signed, o => Assert.True(Host.Verifies(Convert.FromBase64String(o.HashValue), o.HashSignValue)));
    }

    [Fact]
    public void AnswersTheShippedVersion()
    {
        // The expected version is read from the file shipped next to ValvaRo.exe, so this test
        // follows whatever version is deployed.
        string version = JsonConvert.DeserializeObject<ValvaRo.IVAN.VersionApp>(File.ReadAllText(Path.Combine(Host.Folder, CONST.LocalVersionApp))).vrsTool;
        string reply = Host.Run(new { messageFromChrome = "ValvaRo", nonce = "n-8", command = "getversion" }).Single();

        // The reply is compared whole, including its spacing and the unescaped inner JSON, so any
        // change to the reply's layout fails here.
        Assert.Equal("{\"nonce\" : \"n-8\",\"result\": 1,\"message\": \"{\"vrs\":\"" + version + "\"}\"}", reply);
    }

    [Fact]
    public void RefusesWhatTheExtensionDidNotSend()
    {
        // Compared with the previous test, only messageFromChrome and nonce are missing, and the
        // command alone gets result 0.
        string reply = Host.Run(new { command = "getversion" }).Single();

        Assert.Contains("\"result\": 0", reply);
        Assert.Contains("Vui lòng sử dụng Tiện ích mở rộng để mở ứng dụng ký số.", reply);
    }

    [Fact]
    public void SignsNothingForACertificateNotInTheStore()
    {
        // other.cer is a second certificate that the test expects to have no key in
        // CurrentUser\My.
        string other = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Host.Folder, "data", "other.cer")));
        string[] hash = { Convert.ToBase64String(Host.Sha256("trang 1")) };
        string[] declaration = { Convert.ToBase64String(CompressFile.Compressbyte(Encoding.UTF8.GetBytes(Declaration))) + "`HSoThueDTu`CKyDTu" };
        // First a hash signed with the store's certificate, in the same session
        List<string> replies = Host.Run(Host.Message("certbase64hashpdf", hash), Host.Message("certbase64hashpdf", hash, other), Host.Message("certbase64", declaration, other));

        // The first reply shows that the session works, so the failures of the next two come from
        // the certificate alone.
        Assert.Contains("\"result\": 1", replies[0]);
        Assert.Contains("\"result\": 0", replies[1]);
        Assert.Contains("\"result\": 0", replies[2]);
        Assert.Contains("Không thể tạo chữ ký số!", replies[2]);
    }

    [Theory]
    [InlineData("certbase64", false, "not base64!", "Lỗi: ")]
    [InlineData("certbase64hashpdf", true, "not base64!", "Lỗi: Cấu trúc dữ liệu không hợp lệ")]
    [InlineData("certbase64hashcontract", true, "bm90IGVuY3J5cHRlZCB3aXRoIHRoZSBrZXk=", "Lỗi: Cấu trúc dữ liệu không hợp lệ")]
    // An XML item without its node and signature tag
    [InlineData("certbase64", true, "H4sIAGRqH2sC/7MJyffOSMy0s0m0M7TRT7Sz0YcKAAA8WU0ZGQAAAA==", "Không thể tạo chữ ký số!")]
    public void AnswersAnErrorForDataItCannotSign(string command, bool asList, string data, string error)
    {
        // asList wraps the data in a one-item array. For the first row, a plain string goes to
        // certbase64, which takes it as a single hash, and only the generic error prefix is
        // asserted.
        string reply = Host.Run(Host.Message(command, asList ? (object)new[] { data } : data)).Single();

        Assert.Contains("\"result\": 0", reply);
        Assert.Contains(error, reply);
    }
}
