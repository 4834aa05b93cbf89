namespace ValvaRo.Utils
{
    /// <summary>
    /// Tên trường JSON của thông điệp, thuật toán băm và chữ ký XML dùng chung.
    /// </summary>
    public class CONST
    {
        // Tên trường JSON của thông điệp từ tiện ích mở rộng và của phản hồi
        public const string MessageFromChrome = "messageFromChrome";
        public const string ExtensionNonce = "nonce";
        public const string ActionCommand = "command";
        public const string data = "data";
        public const string dataHashListBase64 = "dataHashListBase64";
        public const string StringResultData = "result";
        public const string StringMessgeData = "message";
        public const string StringBase64 = "certbase64";
        public const string StringSerialCert = "certSerial";
        // Dấu hiệu trong messageFromChrome yêu cầu chọn chứng thư số
        public const string MessageSignServerUsingWindowToken = "SignServerUsingWindowToken";

        // Tên thuật toán băm, chữ thường như trong SignatureAlgorithm.FriendlyName ("sha256RSA")
        public const string HASH_ALGORITHM_SHA1 = "sha1";
        public const string HASH_ALGORITHM_SHA256 = "sha256";
        public const string HASH_ALGORITHM_SHA384 = "sha384";
        public const string HASH_ALGORITHM_SHA512 = "sha512";

        public const string ALGO_ID_DIGEST_SHA1 = "http://www.w3.org/2000/09/xmldsig#sha1";
        public const string ALGO_ID_DIGEST_SHA256 = "http://www.w3.org/2001/04/xmlenc#sha256";
        public const string ALGO_ID_DIGEST_SHA384 = "http://www.w3.org/2001/04/xmldsig-more#sha384";
        public const string ALGO_ID_DIGEST_SHA512 = "http://www.w3.org/2001/04/xmlenc#sha512";
        public const string ALGO_ID_SIGNATURE_RSA_SHA1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        public const string ALGO_ID_SIGNATURE_RSA_SHA256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        public const string ALGO_ID_SIGNATURE_RSA_SHA384 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384";
        public const string ALGO_ID_SIGNATURE_RSA_SHA512 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
        public const string OID_XMLDSIG = "http://www.w3.org/2000/09/xmldsig#";
        public const string XM_XMLNS = "xmlns";

        public const string EASYCA_EXCEPTION = "Lỗi ký số";
        // Khóa mã hóa chuỗi băm hợp đồng, dùng chung với máy chủ ký
        public const string PrivateKey = "ValvaRo.HashObject.Key";
        // Tệp phiên bản nằm cạnh ValvaRo.exe
        public const string LocalVersionApp = "version.json";
    }

    public class ErrorMessage
    {
        public const string Cancelled_By_User = "The operation was canceled by the user.";
    }

    public class MessageState
    {
        public const string KEY_VALID = "1";
        public const string KEY_INVALID = "0";
        public const string KEY_CANCELLED = "2";
    }
}
