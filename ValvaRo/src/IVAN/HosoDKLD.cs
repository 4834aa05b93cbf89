using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ValvaRo.IVAN
{
    /// <summary>
    /// Hồ sơ đăng ký lần đầu, cùng dạng với Hoso / NoiDung.
    /// </summary>
    public class HosoDKLD
    {
        public NoiDungDK NoiDung;
        public string CKy_Dvi { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HosoDKLD()
        {
            // NoiDung is created up front, so callers can fill its fields without a null check.
            this.NoiDung = new NoiDungDK();
        }
    }

    public class NoiDungDK
    {
        public string TenCoQuan { get; set; }
        public string MaCoQuan { get; set; }
        public string LoaiDoiTuong { get; set; }
        public string TenDoiTuong { get; set; }
        public string MaSoThue { get; set; }
        public string MaSoBHXH { get; set; }
        public string DienThoai { get; set; }
        public string Email { get; set; }
        public string NguoiLienHe { get; set; }
        public string DiaChi { get; set; }
        public string DiaChiLienHe { get; set; }
        public string DienThoaiLienHe { get; set; }
        public string NgayLap { get; set; }
        public string NgayDangKy { get; set; }
        public string MaIVan { get; set; }
        public string TenIVan { get; set; }
        public string PTNhanKetQua { get; set; }

        /// <summary>
        /// When serialized to XML, each list item is written as a FileToKhai element inside
        /// ToKhais.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("FileToKhai", IsNullable = false)]
        public List<BaoHiemDienTuThongTinHoSoFileToKhai> ToKhais { get; set; }
    }

    /// <summary>
    /// Nội dung đăng ký lần đầu (mục Node của lệnh signclient).
    /// </summary>
    public class NoiDungDKLD : NoiDungDK
    {
        /// <summary>
        /// node_ky is passed to IvanSign.CreateDigest when the dossier is signed. noidung is sent
        /// as the message text together with the signed dossier.
        /// </summary>
        public string node_ky { get; set; }
        public string noidung { get; set; }
    }
}
