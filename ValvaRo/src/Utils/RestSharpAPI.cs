/*
 * Sends one authenticated request with RestSharp and returns the response body as a string, or an
 * empty string on a non-OK status, null content or any exception. The token goes into a Bearer
 * Authorization header, and the path value is added as a request parameter named path.
 */
using RestSharp;
using System;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
namespace ValvaRo.Utils
{
    public class RestSharpAPI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CallAPIUsingRestSharp(string uri, string resource, string token, string path, Method method = Method.POST)
        {
            try
            {
                // Any uri containing "localhost" is replaced whole, including its port and path,
                // so resource is then resolved against that fixed address.
                if (uri.Contains("localhost"))
                {
                    // đổi sang địa chỉ 127.0.0.1 mà dịch vụ đang chạy vì rest sharp không gọi được bằng localhost
                    uri = "https://127.0.0.1:7350/gettoken";
                }
                Uri baseUrl = new Uri(uri);
                var client = new RestClient(baseUrl);
                var request = new RestRequest(resource, method);
                request.AddHeader("Authorization", "Bearer " + token);
                request.AddParameter("path", path);
                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None || (sender is HttpWebRequest && ((HttpWebRequest)sender).RequestUri.IsLoopback); };
                // ServicePointManager.SecurityProtocol is process-wide, so setting TLS 1.2 and 1.1
                // here also applies to later HTTPS calls elsewhere in the process.
                if (uri.Contains("https:"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
                }
                IRestResponse<object> response = client.Execute<object>(request);
                // A 200 response with a body is the only success; every other status, including
                // other 2xx codes, falls through to string.Empty, as do exceptions logged in the
                // catch.
                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Content;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IVAN.IvanSign.fileLog, ex.Message, ex.StackTrace, "ạdfsdf", "");
                return string.Empty;
            }
        }
    }
}
