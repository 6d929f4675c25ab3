/*
 * Validate matches the signature of HttpClientHandler's server-certificate callback, and
 * ThrowCertificateExceptionIfErrors is a separate call that follows it. The factory creates one
 * validator per Session.
 */
using Server.Entities;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Server.BusinessLogic.Interfaces
{
    public interface ICertificateValidator
    {
        bool Validate(
            HttpRequestMessage message,
            X509Certificate2 cert,
            X509Chain chain,
            SslPolicyErrors errors);
        void ThrowCertificateExceptionIfErrors();
    }

    public interface ICertificateValidatorFactory
    {
        ICertificateValidator Create(Session session);
    }
}
