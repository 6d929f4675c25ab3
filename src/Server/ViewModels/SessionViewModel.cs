/*
 * Exposes a session's id, username, host name and migration type.
 */
using Server.Entities;

namespace Server.ViewModels
{
	public class SessionViewModel
	{
		public int Id { get; set; }
		public string Username { get; set; }
		public string Hostname { get; set; }
		public string Password { get; set; }
		public bool? HasValidModel { get; set; }
		public MigrationTypeEnum MigrationType { get; set; }

		public SessionViewModel()
		{
		}

		public SessionViewModel(Session session, bool? hasValidModel = null)
		{
			Id = session.Id;
			Username = session.Username;
			Hostname = session.Hostname;
			MigrationType = session.MigrationType;
			// This constructor never copies a password from the session, and HasValidModel stays
			// null unless the caller passes a value.
			HasValidModel = hasValidModel;
		}
	}
}
