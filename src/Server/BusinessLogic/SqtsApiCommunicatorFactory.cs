/*
 * Builds one communicator for each terminal server and credential pair it is asked for. Every
 * communicator shares the status checker, certificate validator factory and logger given to this
 * factory. Because each call returns a new instance, login state and tokens are never shared
 * between communicators.
 */
using Server.BusinessLogic.Interfaces;
using Server.Entities;

namespace Server.BusinessLogic
{
    public class SqtsApiCommunicatorFactory : ISqtsApiCommunicatorFactory
    {
        private readonly ITerminalServerStatusChecker tsStatusChecker;
        private readonly ICertificateValidatorFactory certValidatorFactory;
        private readonly Serilog.ILogger log;

        public SqtsApiCommunicatorFactory(ITerminalServerStatusChecker tsStatusChecker, ICertificateValidatorFactory certValidatorFactory, Serilog.ILogger logger)
        {
            this.tsStatusChecker = tsStatusChecker;
            this.certValidatorFactory = certValidatorFactory;
            // Passed on unchanged; each communicator adds its own logging context.
            this.log = logger;
        }

        public ISqtsApiCommunicator Create(TerminalServer terminalServer, string username, string password)
        {
            return new SqtsApiCommunicator(terminalServer, username, password, this.tsStatusChecker, this.certValidatorFactory, this.log);
        }
    }
}
