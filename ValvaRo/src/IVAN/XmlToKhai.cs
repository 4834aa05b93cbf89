namespace ValvaRo.IVAN
{
    /// <summary>
    /// Tờ khai XML: lấy từ API (BaseUrl, Resource, Token, DuongDan) hoặc gửi kèm trong DataFile.
    /// </summary>
    public class XmlToKhai
    {
        public string BaseUrl { get; set; }
        public string Resource { get; set; }
        public string Token { get; set; }
        public string DuongDan { get; set; }
        public string DataFile { get; set; }
        public string NodeSign { get; set; }
        public string MaToKhai { get; set; }
        public string TenToKhai { get; set; }
        public string LoaiFile { get; set; }
    }

    /// <summary>
    /// Chứng từ đính kèm (PDF, Office) lấy từ API.
    /// </summary>
    public class ChungTuDinhKem
    {
        public string BaseUrl { get; set; }
        public string Resource { get; set; }
        public string Token { get; set; }
        public string DuongDan { get; set; }
        public string MaSoThue { get; set; }
        public string TenCongTy { get; set; }
        public string MaToKhai { get; set; }
        public string TenToKhai { get; set; }
        public string LoaiFile { get; set; }
    }
}
