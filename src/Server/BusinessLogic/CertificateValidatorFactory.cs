/*
 * Creates one CertificateValidator per session, giving each the shared ICertificateManager and
 * this factory's logger, to which the validator adds its own context.
 */
using Serilog;
using Server.Entities;
using Server.BusinessLogic.Interfaces;

namespace Server.BusinessLogic
{
    public class CertificateValidatorFactory : ICertificateValidatorFactory
    {
        private readonly ICertificateManager certManager;
        private readonly ILogger log;

        public CertificateValidatorFactory(ICertificateManager certManager, ILogger logger)
        {
            this.log = logger.ForContext<CertificateValidatorFactory>();
            this.certManager = certManager;
        }

        public ICertificateValidator Create(Session session)
        {
            return new CertificateValidator(session, this.certManager, this.log);
        }
    }
}
