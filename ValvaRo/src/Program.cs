using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using ValvaRo.IVAN;
using ValvaRo.Utils;

namespace ValvaRo
{
    /// <summary>
    /// Native-messaging host: the browser writes each message on standard input as a 4-byte
    /// little-endian length and UTF-8 JSON, and reads the replies framed the same way.
    /// </summary>
    static class Program
    {
        [STAThread]
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Main()
        {
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            TokenSigning tokenSigning = new TokenSigning(reply => WriteMessage(output, reply), IntPtr.Zero);
            string message;
            while ((message = ReadMessage(input)) != null)
            {
                try
                {
                    tokenSigning.OpenStandardStreamIn(message);
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "Program", message);
                }
            }
        }

        /// <summary>
        /// Đọc một thông điệp; null khi đầu vào đã đóng.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadMessage(Stream input)
        {
            byte[] length = ReadBytes(input, 4);
            if (length == null)
            {
                return null;
            }
            byte[] data = ReadBytes(input, BitConverter.ToInt32(length, 0));
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] ReadBytes(Stream input, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = input.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    return null;
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Ghi phản hồi dưới dạng một chuỗi JSON, vì trình duyệt chỉ nhận JSON hợp lệ.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteMessage(Stream output, string reply)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            output.Write(BitConverter.GetBytes(data.Length), 0, 4);
            output.Write(data, 0, data.Length);
            output.Flush();
        }
    }
}
