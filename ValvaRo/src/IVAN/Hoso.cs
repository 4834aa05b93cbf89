/*
 * A nested document model for XmlSerializer: a root holding a content section and a CKy_Dvi
 * string, with the content split into three parts. Those parts are the IVAN details, the unit
 * details, and the dossier with its list of attached declaration files. The constructors of Hoso,
 * NoiDung and BaoHiemDienTuThongTinHoSo build the whole path down to an empty ToKhais list, so
 * callers can fill in values without creating the parts first. Every value, including counts,
 * dates and lengths, is held as a string. The attributes only shape the XML (element order, nil
 * handling, item names), and nothing is checked or converted here.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace ValvaRo.IVAN
{
    /// <summary>
    /// Root of the tree; its constructor creates NoiDung, so a new Hoso already holds the full
    /// chain of empty sections.
    /// </summary>
    public class Hoso
    {
        /// <summary>
        /// A public field rather than a property, yet XmlSerializer still writes it as a child
        /// element; assigning null here drops the whole content section from the output.
        /// </summary>
        public NoiDung NoiDung;
        /// <summary>
        /// Serialized as its own element next to NoiDung; it stays null until a caller sets it, and
        /// while null XmlSerializer leaves the element out.
        /// </summary>
        public string CKy_Dvi { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Hoso()
        {
            this.NoiDung = new NoiDung();
        }
    }
    public class NoiDung
    {
        private BaoHiemDienTuThongTinIVAN thongTinIVANField;
        private BaoHiemDienTuThongTinDonVi thongTinDonViField;
        private BaoHiemDienTuThongTinHoSo thongTinHoSoField;
        private object cKyDTuField;
        private string idField;

        public BaoHiemDienTuThongTinIVAN ThongTinIVAN
        {
            get
            {
                return this.thongTinIVANField;
            }
            set
            {
                this.thongTinIVANField = value;
            }
        }

        public BaoHiemDienTuThongTinDonVi ThongTinDonVi
        {
            get
            {
                return this.thongTinDonViField;
            }
            set
            {
                this.thongTinDonViField = value;
            }
        }

        public BaoHiemDienTuThongTinHoSo ThongTinHoSo
        {
            get
            {
                return this.thongTinHoSoField;
            }
            set
            {
                this.thongTinHoSoField = value;
            }
        }

        /// <summary>
        /// The lower-case name is used as the XML element name id, since no attribute renames it.
        /// </summary>
        public string id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NoiDung()
        {
            // All three sections are created up front, so code reaching, for example,
            // NoiDung.ThongTinHoSo.ToKhais never meets null unless a setter later assigns null.
            thongTinHoSoField = new BaoHiemDienTuThongTinHoSo();
            thongTinDonViField = new BaoHiemDienTuThongTinDonVi();
            thongTinIVANField = new BaoHiemDienTuThongTinIVAN();
        }
    }
    public class BaoHiemDienTuThongTinIVAN
    {
        private string maIVANField;

        private string tenIVANField;

        /// <summary>
        /// IsNullable = true makes a null MaIVAN still appear, as an empty element marked
        /// xsi:nil="true", while TenIVAN below is simply omitted when null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public string MaIVAN
        {
            get
            {
                return this.maIVANField;
            }
            set
            {
                this.maIVANField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenIVAN
        {
            get
            {
                return this.tenIVANField;
            }
            set
            {
                this.tenIVANField = value;
            }
        }
    }
    /// <summary>
    /// Every property carries IsNullable = false, so any value left null is left out of the XML
    /// rather than written as nil; values are not checked for format or length.
    /// </summary>
    public class BaoHiemDienTuThongTinDonVi
    {
        private string tenDoiTuongField;

        private string masoBHXHField;

        private string loaiDoiTuongField;

        private string maSoThueField;

        private string nguoiKyField;

        private string dienThoaiField;

        private string coQuanQuanLyField;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenDoiTuong
        {
            get
            {
                return this.tenDoiTuongField;
            }
            set
            {
                this.tenDoiTuongField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaSoBHXH
        {
            get
            {
                return this.masoBHXHField;
            }
            set
            {
                this.masoBHXHField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string LoaiDoiTuong
        {
            get
            {
                return this.loaiDoiTuongField;
            }
            set
            {
                this.loaiDoiTuongField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaSoThue
        {
            get
            {
                return this.maSoThueField;
            }
            set
            {
                this.maSoThueField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string NguoiKy
        {
            get
            {
                return this.nguoiKyField;
            }
            set
            {
                this.nguoiKyField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string DienThoai
        {
            get
            {
                return this.dienThoaiField;
            }
            set
            {
                this.dienThoaiField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string CoQuanQuanLy
        {
            get
            {
                return this.coQuanQuanLyField;
            }
            set
            {
                this.coQuanQuanLyField = value;
            }
        }
    }
    /// <summary>
    /// Members here carry explicit Order values, which XmlSerializer uses to write them in
    /// ascending order; it requires every serialized member of the class to have one, so a new
    /// property needs an Order too.
    /// </summary>
    public class BaoHiemDienTuThongTinHoSo
    {
        private System.Collections.Generic.List<BaoHiemDienTuThongTinHoSoFileToKhai> toKhaisField;

        private string tenThuTucField;

        private string maThuTucField;

        private string kyKeKhaiField;

        private string ngayLapField;

        private string soLuongFileField;

        private string quyTrinhISOField;

        [System.Xml.Serialization.XmlElementAttribute(Order = 0)]
        public string TenThuTuc
        {
            get
            {
                return this.tenThuTucField;
            }
            set
            {
                this.tenThuTucField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 1)]
        public string MaThuTuc
        {
            get
            {
                return this.maThuTucField;
            }
            set
            {
                this.maThuTucField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 2)]
        public string KyKeKhai
        {
            get
            {
                return this.kyKeKhaiField;
            }
            set
            {
                this.kyKeKhaiField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 3)]
        public string NgayLap
        {
            get
            {
                return this.ngayLapField;
            }
            set
            {
                this.ngayLapField = value;
            }
        }

        /// <summary>
        /// The file count is a string set by the caller; it is not derived from ToKhais.Count, so
        /// the two can disagree if one is changed without the other.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order = 4)]
        public string SoLuongFile
        {
            get
            {
                return this.soLuongFileField;
            }
            set
            {
                this.soLuongFileField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 5)]
        public string QuyTrinhISO
        {
            get
            {
                return this.quyTrinhISOField;
            }
            set
            {
                this.quyTrinhISOField = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BaoHiemDienTuThongTinHoSo()
        {
            // Starting with an empty list lets callers Add declaration files at once; serialized
            // while still empty, it yields an empty ToKhais element.
            toKhaisField = new List<BaoHiemDienTuThongTinHoSoFileToKhai>();
        }
        /// <summary>
        /// Written as a ToKhais wrapper element holding one FileToKhai element per entry; Order =
        /// 11 puts it after QuyTrinhISO (Order 5), and the gap between the numbers has no effect.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("FileToKhai", IsNullable = false)]
        [System.Xml.Serialization.XmlArrayAttribute(Order = 11)]
        public System.Collections.Generic.List<BaoHiemDienTuThongTinHoSoFileToKhai> ToKhais
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.toKhaisField;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.toKhaisField = value;
            }
        }
    }
    /// <summary>
    /// One attached declaration file: code, description, name, type, length and content, all as
    /// strings with IsNullable = false, so null members are omitted.
    /// </summary>
    public class BaoHiemDienTuThongTinHoSoFileToKhai
    {
        private string maToKhaiField;

        private string moTaToKhaiField;

        private string tenFileField;

        private string loaiFileField;

        private string doDaiFileField;

        private string noiDungFileField;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaToKhai
        {
            get
            {
                return this.maToKhaiField;
            }
            set
            {
                this.maToKhaiField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MoTaToKhai
        {
            get
            {
                return this.moTaToKhaiField;
            }
            set
            {
                this.moTaToKhaiField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenFile
        {
            get
            {
                return this.tenFileField;
            }
            set
            {
                this.tenFileField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string LoaiFile
        {
            get
            {
                return this.loaiFileField;
            }
            set
            {
                this.loaiFileField = value;
            }
        }

        /// <summary>
        /// The length is kept as text; nothing here computes it from NoiDungFile, so a caller that
        /// changes the content must update it to match.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string DoDaiFile
        {
            get
            {
                return this.doDaiFileField;
            }
            set
            {
                this.doDaiFileField = value;
            }
        }

        /// <summary>
        /// Holds the file content as one string, written as element text; XmlSerializer escapes
        /// characters such as &lt; and &amp; but applies no other encoding.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string NoiDungFile
        {
            get
            {
                return this.noiDungFileField;
            }
            set
            {
                this.noiDungFileField = value;
            }
        }
    }
}
