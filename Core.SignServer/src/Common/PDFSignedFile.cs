using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Core.SignServer.Common
{
    /// <summary>
    /// Holds signed PDF bytes in memory until written out.
    /// </summary>
    public class PDFSignedFile
    {
        public byte[] Content { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveToDisk(string path)
        {
            // FileMode.Create empties an existing file when it opens it, so a null Content throws
            // after that; the stream is closed whether or not the write succeeds.
            using (FileStream fileStream = new FileStream(path, FileMode.Create))
            {
                fileStream.Write(this.Content, 0, this.Content.Length);
                fileStream.Flush();
            }
        }

    }
}
