/*
 * Classifies an X.509 certificate as Good, Revoked, Unknown or Fail. It builds the certificate's
 * chain with online revocation checks, looks it up in the current user's Disallowed store and
 * calls Verify(). The result comes from a fixed order of tests, and the first one that matches
 * wins.
 */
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
            // Revocation is checked online for every chain element except the root, which needs
            // network access to the revocation source.
            x509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            x509Chain.ChainPolicy.VerificationTime = DateTime.Now;
            x509Chain.Build(_Cert);
            X509Store x509Store = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);
            x509Store.Open(OpenFlags.ReadWrite);
            bool isDisallowed = x509Store.Certificates.Contains(_Cert);
            x509Store.Close();
            bool isRevoked = false;
            bool isStatusUnknown = false;
            X509ChainStatus[] chainStatus = x509Chain.ChainStatus;
            // The loop stops at the first Revoked, Cyclic or RevocationStatusUnknown entry, so if
            // an unknown-status entry comes before a revoked one, isRevoked stays false and the
            // result can come out as Unknown.
            for (int i = 0; i < chainStatus.Length; i++)
            {
                X509ChainStatus x509ChainStatus = chainStatus[i];
                if (x509ChainStatus.Status == X509ChainStatusFlags.Revoked)
                {
                    isRevoked = true;
                    break;
                }
                else
                {
                    if (x509ChainStatus.Status == X509ChainStatusFlags.Cyclic || x509ChainStatus.Status == X509ChainStatusFlags.RevocationStatusUnknown)
                    {
                        isStatusUnknown = true;
                        break;
                    }
                }
            }
            // If Verify() passes and the certificate is not disallowed, the method returns Good
            // before any chain status is consulted.
            if (_Cert.Verify() && !isDisallowed)
            {
                return CertificateStatus.Good;
            }
            if (chainStatus.Length == 0)
            {
                return CertificateStatus.Good;
            }
            // Presence in the Disallowed store outranks an unknown status; any case not matched by
            // these tests ends as Fail.
            if (isDisallowed || isRevoked)
            {
                return CertificateStatus.Revoked;
            }
            if (isStatusUnknown)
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
