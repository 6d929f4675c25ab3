/*
 * Flat, serializable copy of a stored certificate detail, with its dates turned into text and its
 * error text split into separate lines.
 */
using Server.Entities;

namespace Server.ViewModels
{
	public class CertificateDetailViewModel
	{
		public int SessionId { get; set; }
		public string Thumbprint { get; set; }
		public string Issuer { get; set; }
		public string Subject { get; set; }
		public string SerialNumber { get; set; }
		public string NotBefore { get; set; }
		public string NotAfter { get; set; }
		public string[] ErrorStrings { get; set; }

		public CertificateDetailViewModel()
		{
		}

		public CertificateDetailViewModel(CertificateDetail detail)
		{
			SessionId = detail.SessionId;
			Thumbprint = detail.Thumbprint;
			Issuer = detail.Issuer;
			Subject = detail.Subject;
			SerialNumber = detail.SerialNumber;
			// The dates become text through their default ToString rather than a fixed format.
			NotBefore = detail.NotBefore.ToString();
			NotAfter = detail.NotAfter.ToString();
			// Empty entries are kept, so an empty string yields a one-element array, and a
			// trailing newline yields a trailing empty entry.
			ErrorStrings = detail.ErrorStrings.Split(System.Environment.NewLine, System.StringSplitOptions.None);
		}
	}
}
