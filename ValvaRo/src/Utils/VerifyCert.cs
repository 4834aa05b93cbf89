using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
namespace ValvaRo.Utils
{
    internal class VerifyCert
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CertificateStatus VerifyCRL(X509Certificate2 _Cert)
        {
            X509Chain x509Chain = new X509Chain();
            x509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            x509Chain.ChainPolicy.VerificationTime = DateTime.Now;
            x509Chain.Build(_Cert);
            X509Store x509Store = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);
            x509Store.Open(OpenFlags.ReadWrite);
            bool flag2 = x509Store.Certificates.Contains(_Cert);
            x509Store.Close();
            bool flag3 = false;
            bool flag4 = false;
            X509ChainStatus[] chainStatus = x509Chain.ChainStatus;
            for (int i = 0; i < chainStatus.Length; i++)
            {
                X509ChainStatus x509ChainStatus = chainStatus[i];
                if (x509ChainStatus.Status == X509ChainStatusFlags.Revoked)
                {
                    flag3 = true;
                    break;
                }
                else
                {
                    if (x509ChainStatus.Status == X509ChainStatusFlags.Cyclic || x509ChainStatus.Status == X509ChainStatusFlags.RevocationStatusUnknown)
                    {
                        flag4 = true;
                        break;
                    }
                }
            }
            if (_Cert.Verify() && !flag2)
            {
                return CertificateStatus.Good;
            }
            if (chainStatus.Length == 0)
            {
                return CertificateStatus.Good;
            }
            if (flag2 || flag3)
            {
                return CertificateStatus.Revoked;
            }
            if (flag4)
            {
                return CertificateStatus.Unknown;
            }
            return CertificateStatus.Fail;
        }
        public enum CertificateStatus
        {
            Good,
            Revoked,
            Unknown,
            Fail
        }
    }
}
