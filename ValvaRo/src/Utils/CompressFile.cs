using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;

namespace ValvaRo.Utils
{
    public class CompressFile
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] Compressbyte(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                // The GZip footer is written only when gzip is disposed, so the buffer is read
                // after the inner using closes; reading it earlier gives a truncated stream.
                return output.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] Decompressbyte(byte[] data)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Chuyển đối tượng thành chuỗi XML bằng XmlSerializer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GenerateXML(object data)
        {
            XmlSerializer serializer = new XmlSerializer(data.GetType());
            using (StringWriter writer = new Utf8StringWriter())
            {
                serializer.Serialize(writer, data);
                return writer.ToString();
            }
        }

        /// <summary>
        /// StringWriter reports UTF-16, which XmlSerializer writes into the XML declaration; this
        /// makes the declaration say utf-8, though the result is still a .NET string.
        /// </summary>
        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }
    }
}
