namespace ValvaRo.IVAN
{
    /// <summary>
    /// Thông tin tổ chức và thủ tục của hồ sơ gửi IVAN (mục Node của lệnh xmlpdf).
    /// </summary>
    public class ThongTinToChuc
    {
        public string key { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string to_chuc_id { get; set; }
        public string ten_to_chuc { get; set; }
        public string ma_don_vi { get; set; }
        public string tax_code { get; set; }
        public string ten_nguoi_ky { get; set; }
        public string dien_thoai { get; set; }
        public string email { get; set; }
        public string ma_cqql { get; set; }
        public string ten_thu_tuc { get; set; }
        public string ma_thu_tuc { get; set; }
        public string ky_ke_khai { get; set; }
        public string ngay_lap { get; set; }
        public string so_luong_file { get; set; }
        public string group_staff_info { get; set; }
        public string node_ky { get; set; }
        public string node_start { get; set; }
    }
}
