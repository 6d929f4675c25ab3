/*
 * Holds per-session certificate state keyed by session id: an ignore-all-errors flag, stored
 * details found by thumbprint, and acceptance by thumbprint.
 */
using Server.Entities;

namespace Server.BusinessLogic.Interfaces
{
    public interface ICertificateManager
    {
        bool IgnoreAllCertificateErrors(int sessionId);
        void SetIgnoreAllCertificateErrors(int sessionId, bool value);
        void AddDetails(int sessionId, CertificateDetail detail);
        CertificateDetail GetDetails(int sessionId, string thumbprint);
        bool Accept(int sessionId, string thumbprint);
    }
}
