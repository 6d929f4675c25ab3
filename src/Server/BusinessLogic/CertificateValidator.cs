/*
 * Decides whether a server certificate should be trusted for one session, using the session's
 * stored certificate decisions through ICertificateManager. Validate has the shape of
 * HttpClientHandler.ServerCertificateCustomValidationCallback. It records an unseen certificate
 * with readable error text, and remembers the last certificate's errors so a later
 * ThrowCertificateExceptionIfErrors call can turn a rejection into an InvalidCertificateException.
 */
using System;
using Serilog;
using System.Net.Http;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

using Server.Entities;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Exceptions;

namespace Server.BusinessLogic
{
    public class CertificateValidator : ICertificateValidator
    {
        private readonly Session session;
        private readonly ICertificateManager certManager;
        private readonly ILogger log;

        /// <summary>
        /// Both fields are overwritten on every Validate call, so they describe only the most
        /// recent certificate seen by this instance.
        /// </summary>
        private string certThumbprint;
        private SslPolicyErrors certErrors = SslPolicyErrors.None;

        public CertificateValidator(Session session, ICertificateManager certManager, ILogger logger)
        {
            this.log = logger.ForContext<CertificateValidator>();
            this.session = session;
            this.certManager = certManager;
        }

        public bool Validate(HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
        {
            this.certErrors = errors;
            this.certThumbprint = cert.Thumbprint;

            var detail = this.certManager.GetDetails(this.session.Id, cert.Thumbprint);
            // A stored detail wins over the current errors: once a thumbprint is recorded, its
            // saved IsAccepted value is used and no new error text is built.
            if (detail == null)
            {
                var errorStrings = new List<string>();
                if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                    errorStrings.AddRange(chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
                if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                    errorStrings.Add("Certificate name mismatch.");
                if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                    errorStrings.Add("Certificate not available.");

                detail = new CertificateDetail()
                {
                    Thumbprint = cert.Thumbprint,
                    Issuer = cert.Issuer,
                    Subject = cert.Subject,
                    SerialNumber = cert.SerialNumber,
                    NotBefore = cert.NotBefore,
                    NotAfter = cert.NotAfter,
                    ErrorStrings = string.Join(Environment.NewLine, errorStrings),
                    IsAccepted = (errors == SslPolicyErrors.None)
                };

                this.certManager.AddDetails(this.session.Id, detail);
            }
            // An unaccepted certificate still passes when the session's ignore-all flag is set.
            return detail.IsAccepted || this.certManager.IgnoreAllCertificateErrors(this.session.Id);
        }

        public void ThrowCertificateExceptionIfErrors()
        {
            // This depends on Validate having run first; before that the thumbprint is null and
            // nothing is thrown. It throws whenever the last Validate saw policy errors, whether
            // or not that certificate was accepted or ignored.
            if (this.certErrors != SslPolicyErrors.None && !string.IsNullOrEmpty(this.certThumbprint))
            {
                var detail = this.certManager.GetDetails(this.session.Id, this.certThumbprint);
                throw new InvalidCertificateException(detail);
            }
        }
    }
}
