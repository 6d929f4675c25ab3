/*
 * Pairs a session id with one boolean flag for ignoring all certificate errors.
 */
using Server.Entities;

namespace Server.ViewModels
{
	public class IgnoreAllCertificateErrorsViewModel
	{
		public int SessionId { get; set; }
		public bool Value { get; set; }
	}
}
