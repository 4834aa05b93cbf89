using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ValvaRo.Utils
{
    public class ErrorLog
    {
        /// <summary>
        /// Ghi thêm một mục lỗi có ngày giờ vào tệp, tạo thư mục của tệp nếu chưa có.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteToErrorLog(string fileLog, string message, string stackTrace, string title, string extra)
        {
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(fileLog));
                Directory.CreateDirectory(folder);
                File.AppendAllText(fileLog, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{4}{2}{4}{3}{4}{5}{4}{4}", DateTime.Now, title, message, stackTrace, Environment.NewLine, extra));
            }
            catch (Exception)
            {
            }
        }
    }
}
