/*
 * Status of one terminal server: whether it is online, whether it has a certificate error, and
 * details of that certificate.
 */
using Server.Entities;

namespace Server.ViewModels
{
	public class TerminalServerStatusViewModel
	{
		public int Id { get; set; }
		public string Host { get; set; }
		public bool IsOnline { get; set; }
		public bool HasCertificateError { get; set; }
		public CertificateDetailViewModel CertificateDetail { get; set; }

		public TerminalServerStatusViewModel()
		{
		}
	}
}
