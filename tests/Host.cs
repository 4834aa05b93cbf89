/*
 * Starts a fresh Mono process of ValvaRo.exe for every Run. All messages are written before
 * anything is read; standard input is then closed, and every length-prefixed reply is collected
 * until the output ends. The other helpers build the messages the tests send and check results
 * with the test certificate: RSA signatures over SHA-256 hashes, and XML signatures in documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Xunit;

/// <summary>
/// Runs ValvaRo.exe as the browser does: framed JSON messages on its standard input, each framed
/// reply (a JSON string) read back from its standard output.
/// </summary>
static class Host
{
    /// <summary>
    /// This is the test output folder, which holds ValvaRo.exe, the data certificates and the
    /// HoSoGiaoDich folders the tests read.
    /// </summary>
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four levels up from the output folder is where the stubs and examples folders are found.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(Folder, "..", "..", "..", ".."));
    // The test certificate; README's setup puts it with its key into CurrentUser\My.
    public static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(Folder, "data", "test.cer"));
    public static readonly string CertBase64 = Convert.ToBase64String(Certificate.RawData);

    public static List<string> Run(params object[] messages)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "ValvaRo.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Folder,
        };
        // MONO_IOMAP=all makes Mono match file paths case-insensitively and accept backslashes, so
        // paths written the Windows way still resolve.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process process = Process.Start(start))
        {
            Stream input = process.StandardInput.BaseStream;
            foreach (object message in messages)
            {
                byte[] data = Encoding.UTF8.GetBytes(message as string ?? JsonConvert.SerializeObject(message));
                // Each frame is a 4-byte length in the machine's byte order followed by the UTF-8
                // bytes. For example, a 20-byte message gets the header 14 00 00 00 on
                // little-endian hardware. Strings are sent as they are, and other objects as JSON.
                input.Write(BitConverter.GetBytes(data.Length), 0, 4);
                input.Write(data, 0, data.Length);
            }
            // Closing input lets ValvaRo reach the end of its messages and exit, which is what
            // ends the reply loop below.
            input.Close();
            List<string> replies = new List<string>();
            Stream output = process.StandardOutput.BaseStream;
            byte[] length = new byte[4];
            // A clean end of output before a new header stops the loop. Each reply body is itself
            // a JSON string, and it is unwrapped once.
            while (ReadFully(output, length))
            {
                byte[] data = new byte[BitConverter.ToInt32(length, 0)];
                ReadFully(output, data);
                replies.Add(JsonConvert.DeserializeObject<string>(Encoding.UTF8.GetString(data)));
            }
            process.WaitForExit();
            return replies;
        }
    }

    private static bool ReadFully(Stream stream, byte[] buffer)
    {
        int offset = 0, read;
        // Read may return fewer bytes than asked for, so this loops. It returns false when the
        // stream ends before the buffer is full.
        while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0)
            offset += read;
        return offset == buffer.Length;
    }

    public static object Message(string command, object hashes, string certBase64 = null)
    {
        // data carries the signing certificate, which is the test certificate unless another
        // base64 certificate is given.
        return new { messageFromChrome = "ValvaRo", nonce = "n-1", command = command, data = certBase64 ?? CertBase64, dataHashListBase64 = hashes };
    }

    /// <summary>The items of a reply's returnSignValueList.</summary>
    public static string[] SignList(string reply)
    {
        // The lazy match stops at the first ']'. Base64 items contain neither brackets nor commas,
        // so splitting on commas yields the items. An empty list still yields one empty item.
        string list = Regex.Match(reply, @"""returnSignValueList"":\[(.*?)\]", RegexOptions.Singleline).Groups[1].Value;
        return Array.ConvertAll(list.Split(','), item => item.Trim());
    }

    public static bool Verifies(byte[] hash, string signature)
    {
        // The hash is verified as given, not hashed again, using PKCS#1 v1.5 padding.
        return Certificate.GetRSAPublicKey().VerifyHash(hash, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>The document's last XML signature verifies with the test certificate.</summary>
    public static void AssertVerifies(XmlDocument document)
    {
        // Only the last Signature element in document order, in the XML-DSig namespace, is
        // checked.
        XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        SignedXml signedXml = new SignedXml(document);
        signedXml.LoadXml((XmlElement)signatures[signatures.Count - 1]);
        // Passing true checks the signature alone, not the certificate's chain.
        Assert.True(signedXml.CheckSignature(Certificate, true));
    }

    public static byte[] Sha256(string text)
    {
        using (SHA256 sha256 = SHA256.Create()) return sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
    }
}
